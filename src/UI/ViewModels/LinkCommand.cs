using System;

namespace TalroNix.OnePassword.UI.ViewModels
{
    /// <summary>
    /// Represents extra user commands associated with a quick filter link (eg. "Empty Trash").
    /// </summary>
    internal sealed class LinkCommand
    {
        /// <summary>
        /// Action names what the command does; Title is only the label shown.
        /// </summary>
        public LinkCommand(string title, LinkAction action)
        {
            Title = title;
            Action = action;
        }

        public string Title { get; }
        public LinkAction Action { get; }
    }
}
