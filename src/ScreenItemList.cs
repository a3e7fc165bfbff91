/*
 * Screen-side view model for an item list. It exposes the selected item, the sort choice, the
 * category filter and a read-only display list to bindings, and forwards every user change to the
 * owning WorkspaceItemList, which stores it and invokes its callbacks. Data flows the other way
 * only through Refresh, which pulls the workspace display list when its version has moved and then
 * recomputes the empty-list message. Each settable property raises PropertyChanged only when its
 * value actually changes, using cached event-args instances. ScreenSortBy options call back into
 * SetSortBy, and together the two classes leave one option selected after each choice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalroNix.OnePassword;

namespace TalroNix.OnePassword
{
    internal sealed class ScreenItemList : NotifyPropertyChanged
    {
        public ScreenItemList(WorkspaceItemList workspaceItemList)
        {
            WorkspaceItemList = workspaceItemList;
            // Each option starts selected only if it matches the workspace's sort, which
            // WorkspaceItemList sets before constructing this object. The flag goes straight into
            // the option's field, so no SetSortBy call happens while later option fields are still
            // null.
            SortByTitle = new ScreenSortBy(this, "Title", SortBy.Title, workspaceItemList.SortBy == SortBy.Title);
            SortByCategory = new ScreenSortBy(this, "Category", SortBy.Category, workspaceItemList.SortBy == SortBy.Category);
            SortByDateCreated = new ScreenSortBy(this, "Date Created", SortBy.Created, workspaceItemList.SortBy == SortBy.Created);
            SortByDateUpdated = new ScreenSortBy(this, "Date Modified", SortBy.Modified, workspaceItemList.SortBy == SortBy.Modified);
            SortByVault = new ScreenSortBy(this, "Vault", SortBy.Vault, workspaceItemList.SortBy == SortBy.Vault);
        }

        private static readonly PropertyChangedEventArgs _SelectedItemChangedEventArgs = new PropertyChangedEventArgs("SelectedItem");
        private ScreenItem _SelectedItem;
        public ScreenItem SelectedItem
        {
            get { return _SelectedItem; }
            set
            {
                if (_SelectedItem != value)
                {
                    _SelectedItem = value;
                    OnPropertyChanged(_SelectedItemChangedEventArgs);
                    // The new selection is pushed to the workspace callback after bindings are
                    // notified. Assigning the same item again does nothing.
                    WorkspaceItemList.NotifySelectedItemChanged(_SelectedItem);
                }
            }
        }

        private static readonly PropertyChangedEventArgs _SortByChangedEventArgs = new PropertyChangedEventArgs("SortBy");
        /// <summary>
        /// Yields the five options in a fixed order on every enumeration, and SetSortBy walks this
        /// same sequence.
        /// </summary>
        public IEnumerable<ScreenSortBy> SortByOptions
        {
            get
            {
                yield return SortByTitle;
                yield return SortByCategory;
                yield return SortByDateCreated;
                yield return SortByDateUpdated;
                yield return SortByVault;
            }
        }
        private readonly ScreenSortBy SortByTitle;
        private readonly ScreenSortBy SortByCategory;
        private readonly ScreenSortBy SortByDateCreated;
        private readonly ScreenSortBy SortByDateUpdated;
        private readonly ScreenSortBy SortByVault;

        public void SetSortBy(ScreenSortBy screenSortBy)
        {
            foreach (ScreenSortBy sortBy in SortByOptions)
            {
                // Options are compared by instance, not by Code. When this is called from an
                // option's IsSelected setter, the chosen option is already true, so this loop only
                // clears the others, and clearing an option never calls back here.
                sortBy.IsSelected = ReferenceEquals(screenSortBy, sortBy);
            }

            // The workspace stores the code and runs its sort callback.
            WorkspaceItemList.NotifySortByChanged(screenSortBy.Code);
        }

        private static readonly PropertyChangedEventArgs _CategoryFilterChangedEventArgs = new PropertyChangedEventArgs("CategoryFilter");
        private string _CategoryFilter;
        /// <summary>
        /// RefreshNoItemMessage treats null as all items, and codes such as "001" or "~trash" pick
        /// a specific empty-list message.
        /// </summary>
        public string CategoryFilter
        {
            get { return _CategoryFilter; }
            set
            {
                if (_CategoryFilter != value)
                {
                    _CategoryFilter = value;
                    OnPropertyChanged(_CategoryFilterChangedEventArgs);

                    // The workspace stores the value before invoking its argument-less callback,
                    // so that callback can read the value back.
                    WorkspaceItemList.NotifyCategoryFilterChanged(_CategoryFilter);
                }
            }
        }

        private static readonly PropertyChangedEventArgs _DisplayListChangedEventArgs = new PropertyChangedEventArgs("DisplayList");
        /// <summary>
        /// Starts as the shared empty list and is replaced, never edited, by RefreshGroups.
        /// </summary>
        public VersionedReadOnlyList<object> DisplayList { get; private set; } = VersionedReadOnlyList<object>.Empty;

        private static readonly PropertyChangedEventArgs _NoItemMessageHeaderChangedEventArgs = new PropertyChangedEventArgs("NoItemsMessageHeader");
        private string _NoItemsMessageHeader;
        public string NoItemsMessageHeader
        {
            get
            {
                return _NoItemsMessageHeader;
            }
            private set
            {
                if (_NoItemsMessageHeader != value)
                {
                    _NoItemsMessageHeader = value;
                    OnPropertyChanged(_NoItemMessageHeaderChangedEventArgs);
                }
            }
        }

        private static readonly PropertyChangedEventArgs _NoItemMessageBodyChangedEventArgs = new PropertyChangedEventArgs("NoItemsMessageBody");
        private string _NoItemsMessageBody;
        public string NoItemsMessageBody
        {
            get
            {
                return _NoItemsMessageBody;
            }

            private set
            {
                if (_NoItemsMessageBody != value)
                {
                    _NoItemsMessageBody = value;
                    OnPropertyChanged(_NoItemMessageBodyChangedEventArgs);
                }
            }
        }

        private static readonly PropertyChangedEventArgs _IsNoItemsMessageVisibleChangedEventArgs = new PropertyChangedEventArgs("IsNoItemsMessageVisible");
        private bool _IsNoItemsMessageVisible;
        public bool IsNoItemsMessageVisible
        {
            get
            {
                return _IsNoItemsMessageVisible;
            }
            private set
            {
                if (_IsNoItemsMessageVisible != value)
                {
                    _IsNoItemsMessageVisible = value;
                    OnPropertyChanged(_IsNoItemsMessageVisibleChangedEventArgs);
                }
            }
        }

        private void RefreshGroups()
        {
            // Versions are compared instead of contents. When they match, nothing is rebuilt and
            // no change is raised.
            if (DisplayList.Version != WorkspaceItemList.DisplayList.Version)
            {
                DisplayList = new VersionedReadOnlyList<object>(WorkspaceItemList.DisplayList);
                OnPropertyChanged(_DisplayListChangedEventArgs);

                // The empty-list message is recomputed only here, so a category change alone does
                // not update it until the workspace list version moves.
                RefreshNoItemMessage();
            }
        }

        private void RefreshNoItemMessage()
        {
            // Example: an empty list, no search text and CategoryFilter "~trash" gives the header
            // "Trash". The same with search text, or with an unlisted code such as "005", gives
            // the generic message with an empty header.
            if (!DisplayList.Any())
            {
                bool foundGeneral = false;
                // Any search text makes the category-specific welcome text inapplicable, so that
                // case falls through to the generic message.
                if (string.IsNullOrEmpty(App.Current.Workspace.Screen.Maxi.ItemFilter))
                {
                    switch (CategoryFilter)
                    {
                        case null:
                            NoItemsMessageHeader = "All Items";
                            NoItemsMessageBody = "Welcome! You currently have no items.";
                            break;
                        case "001": // Logins
                            NoItemsMessageHeader = "Logins";
                            NoItemsMessageBody = "Store anything with a password here and you’ll never have to remember or type one again.";
                            break;
                        case "002": // Credit cards
                            NoItemsMessageHeader = "Credit Cards";
                            NoItemsMessageBody = "Securely store your credit cards here and use them online with confidence.";
                            break;
                        case "003": // Secure notes
                            NoItemsMessageHeader = "Secure Notes";
                            NoItemsMessageBody = "Keep any free - form text here and it will be safe and secure.";
                            break;
                        case "004": // Identities
                            NoItemsMessageHeader = "Identities";
                            NoItemsMessageBody = "Keep name and address information here to quickly register online with just one click.";
                            break;
                        case "~favorites":
                            NoItemsMessageHeader = "Favorites";
                            NoItemsMessageBody = "Add your favorite items here for quick access.";
                            break;
                        case "~trash":
                            NoItemsMessageHeader = "Trash";
                            NoItemsMessageBody = "There are currently no items in the trash.";
                            break;
                        default:
                            foundGeneral = true;
                            break;
                    }
                }
                else
                {
                    foundGeneral = true;
                }

                if (foundGeneral)
                {
                    NoItemsMessageHeader = "";
                    NoItemsMessageBody = "no items for selected category and search term";
                }
                // Visibility is set after the text, so the message is complete when it appears.
                IsNoItemsMessageVisible = true;
            }
            else
            {
                IsNoItemsMessageVisible = false;
            }
        }

        /// <summary>
        /// This is the only public way to pull workspace changes into this object, and it does
        /// nothing when the display list version is unchanged.
        /// </summary>
        public void Refresh()
        {
            RefreshGroups();
        }

        /// <summary>
        /// The owner passed to the constructor, which receives every user-driven change.
        /// </summary>
        private readonly WorkspaceItemList WorkspaceItemList;
    }
}
