/*
 * Keeps a titled running total that can be increased from several threads, plus a screen-side copy
 * that picks up the total only when refreshed. Increment adds atomically through Interlocked.
 * ScreenCounter's Refresh copies the latest value and raises a change notification only when that
 * value differs.
 */
using System;
using System.ComponentModel;
using System.Threading;

// ReSharper disable once CheckNamespace
namespace TalroNix.OnePassword
{

    internal sealed class WorkspaceCounter
    {
        public ScreenCounter Screen { get; }

        private long _Value;


        public string Title { get; }

        public long Value => _Value;


        public WorkspaceCounter(string title)
        {
            Screen = new ScreenCounter(this);
            Title  = title ?? throw new ArgumentNullException(nameof(title));
        }


        /// <summary>
        /// A null amount is ignored, and a negative amount subtracts.
        /// </summary>
        public void Increment(long? amount = 1L)
        {
            if (amount != null)
            {
                Interlocked.Add(ref _Value, amount.Value);
            }
        }
    }


    internal sealed class ScreenCounter : NotifyPropertyChanged, IRefresh
    {
        public string Title => Workspace.Title;

        public long Value { get; private set; }

        private readonly WorkspaceCounter Workspace;

        /// <summary>
        /// Shared across all instances so that each notification reuses one args object.
        /// </summary>
        private static PropertyChangedEventArgs _ValueChangedEventArgs = new PropertyChangedEventArgs(nameof(Value));


        public ScreenCounter(WorkspaceCounter workspaceCounter)
        {
            Workspace = workspaceCounter;
        }


        void IRefresh.Refresh()
        {
            // Comparing first keeps repeated refreshes of an unchanged total from raising
            // notifications.
            if (Value != Workspace.Value)
            {
                Value = Workspace.Value;
                OnPropertyChanged(_ValueChangedEventArgs);
            }
        }
    }

}
