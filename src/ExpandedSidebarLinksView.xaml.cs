/*
 * User control for sidebar links that replaces the default context menu with one built from the
 * right-clicked ScreenLink's Commands, and runs the action that is picked. The only action it
 * handles is EmptyTrash: it asks for confirmation and then starts emptying the trash of eligible
 * vaults without waiting for the result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Interaction logic for ExpandedSidebarLinksView.xaml
    /// </summary>
    internal partial class ExpandedSidebarLinksView : UserControl
    {
        public ExpandedSidebarLinksView()
        {
            InitializeComponent();
        }

        private void LinksListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The event is marked handled first so no default menu opens, even when the clicked
            // element has no link or no commands.
            e.Handled = true;

            if (e.OriginalSource is FrameworkElement sourceElement && sourceElement.DataContext is ScreenLink linkViewModel)
            {
                if (linkViewModel.Commands != null)
                {
                    var cm = new ContextMenu {
                        PlacementTarget = sourceElement,
                        Placement = PlacementMode.Bottom,
                    };

                    foreach (var command in linkViewModel.Commands)
                    {
                        var menuItem = new MenuItem {
                            Header = command.Title,
                            IsEnabled = true,
                        };
                        // Each handler captures its own command, because a foreach variable is
                        // scoped to one iteration.
                        menuItem.Click += (_, __) => ExecuteLinkAction(linkViewModel, command.Action);
                        cm.Items.Add(menuItem);
                    }

                    // The menu is opened directly, because WPF does not open one for a handled
                    // event.
                    cm.IsOpen = true;
                }
            }
        }

        private void ExecuteLinkAction(ScreenLink screenLink, LinkAction action)
        {
            // Actions other than EmptyTrash are ignored.
            switch (action)
            {
                case LinkAction.EmptyTrash:
                    EmptyTrash();
                    break;
            }
        }

        private void EmptyTrash()
        {
            // Eligible vaults come from all accounts: those whose permissions allow emptying the
            // trash and that the active compilation contains.
            var vaults = App.Current.Workspace.Screen.Accounts.SelectMany(a => a.Vaults, (a, v) => new { a, v }).Where(a => a.v.Permissions.CanEmptyTrash && App.Current.Workspace.Screen.ActiveCompilation.ContainsVault(a.v)).Select(a => a.v).ToList();
            // With no eligible vaults nothing is asked. No is the default answer, so only an
            // explicit Yes proceeds.
            if (vaults.Count == 0 ||
                System.Windows.MessageBox.Show("Are you sure you want to empty the trash?", App.Current.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // The returned task is discarded, so this method returns without waiting for the work
            // to finish.
            var _ = App.Current.Workspace.Screen.EmptyTrashAsync(vaults);
        }
    }
}
