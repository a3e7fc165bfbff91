using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// ScreenLink represents a 1-few UI elements.
    /// It has a title and, optionally, a count of items it represents as well as a
    /// glyph to show to its left.
    /// </summary>
    internal sealed class ScreenLink : NotifyPropertyChanged, IRefresh
    {
        private readonly WorkspaceLink WorkspaceLink;

        private static readonly PropertyChangedEventArgs _CountChangedEventArgs = new PropertyChangedEventArgs("Count");
        public int? Count { get; private set; }

        private static readonly PropertyChangedEventArgs _TitleToSpeakChangedEventArgs = new PropertyChangedEventArgs("TitleToSpeak");
        /// <summary>
        /// A null or zero Count reads as "No items", since a lifted comparison with null is false.
        /// </summary>
        public string TitleToSpeak
        {
            get
            {
                return (Count > 0) ? $"{Title}, {Count} items" : $"{Title}, No items";
            }
        }

        public string CategoryFilter => WorkspaceLink.CategoryFilter;
        public string Glyph => WorkspaceLink.Glyph;
        public int Level => WorkspaceLink.Level;
        public string Title => WorkspaceLink.Title;
        public IEnumerable<LinkCommand> Commands => WorkspaceLink.Commands;

        public ScreenLink(WorkspaceLink workspaceLink)
        {
            WorkspaceLink = workspaceLink;
        }

        /// <summary>
        /// Count is copied over only by this method, so a change to WorkspaceLink.Count shows up
        /// only after a refresh.
        /// </summary>
        void IRefresh.Refresh()
        {
            // avoid raising property changes when possible
            if (Count != WorkspaceLink.Count)
            {
                Count = WorkspaceLink.Count;
                OnPropertyChanged(_CountChangedEventArgs);
                // TitleToSpeak depends on Count, so it has to be announced with it.
                OnPropertyChanged(_TitleToSpeakChangedEventArgs);
            }
        }
    }
}
