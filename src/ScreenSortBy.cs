/*
 * One selectable sort choice, with a display title and a SortBy code. Selecting it notifies
 * bindings and asks the owning ScreenItemList to deselect the other options and apply this code.
 */
using System;
using System.ComponentModel;

namespace TalroNix.OnePassword
{
    internal sealed class ScreenSortBy : NotifyPropertyChanged
    {
        public ScreenSortBy(ScreenItemList screenItemList, string title, SortBy code, bool isSelected)
        {
            // Null list or title throws immediately, because the setter later calls back into the
            // list.
            ScreenItemList = screenItemList ?? throw new ArgumentNullException(nameof(screenItemList));
            Title = title ?? throw new ArgumentNullException(nameof(title));
            Code = code;
            // The field is written directly, so construction raises no change event and triggers
            // no SetSortBy.
            _IsSelected = isSelected;
        }

        private bool _IsSelected;
        private static readonly PropertyChangedEventArgs _IsSelectedChangedEventArgs = new PropertyChangedEventArgs("IsSelected");
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if (_IsSelected != value)
                {
                    _IsSelected = value;
                    OnPropertyChanged(_IsSelectedChangedEventArgs);
                    // Only selection triggers the callback. Deselecting an option alone never
                    // changes the sort, which keeps SetSortBy's clearing loop from re-entering.
                    if (_IsSelected)
                    {
                        ScreenItemList.SetSortBy(this);
                    }
                }
            }
        }

        public SortBy Code { get; }

        public string Title { get; }

        private readonly ScreenItemList ScreenItemList;
    }
}
