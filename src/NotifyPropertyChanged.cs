/*
 * Base class for view models that raise PropertyChanged and keep a screen-side read-only list in
 * step with a versioned workspace list. RefreshList rebuilds and republishes the screen list only
 * when the two versions differ; otherwise it keeps the existing list instance.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace TalroNix.OnePassword
{
    internal abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs propertyChangedEventArgs)
        {
            PropertyChanged?.Invoke(this, propertyChangedEventArgs);
        }

        protected void RefreshList<WORKSPACE, SCREEN>(VersionedReadOnlyList<SCREEN> screen, VersionedList<WORKSPACE> workspace, Func<WORKSPACE, SCREEN> getScreen, Action<VersionedReadOnlyList<SCREEN>> setScreen, PropertyChangedEventArgs propertyChangedEventArgs, Func<WORKSPACE, bool> predicate = null)
            where SCREEN : IRefresh
        {
            // A version mismatch means the workspace changed since the last snapshot. Items are
            // filtered by the predicate if one is given, projected through getScreen, refreshed,
            // and published with the workspace version, so the next call without a change takes
            // the else branch.
            if (screen.Version != workspace.Version)
            {
                var query = workspace.AsEnumerable();
                if (predicate != null)
                {
                    query = query.Where(predicate);
                }
                var items = query.Select(getScreen).ToArray();
                foreach (var item in items)
                {
                    item.Refresh();
                }
                setScreen(new VersionedReadOnlyList<SCREEN>(workspace.Version, items));
                OnPropertyChanged(propertyChangedEventArgs);
            }
            else
            {
                // The list is unchanged, so no notification is raised, but each existing item
                // still refreshes its own state.
                foreach (var item in screen)
                {
                    item.Refresh();
                }
            }
        }

        protected void RefreshList<T>(VersionedReadOnlyList<T> screen, VersionedList<T> workspace, Action<VersionedReadOnlyList<T>> setScreen, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (screen.Version != workspace.Version)
            {
                // This overload publishes a copy of the workspace items as they are, with no
                // projection or per-item refresh.
                setScreen(new VersionedReadOnlyList<T>(workspace.Version, workspace.ToArray()));
                OnPropertyChanged(propertyChangedEventArgs);
            }
        }
    }
}
