using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword.UI.Primitives
{
    /// <summary>
    /// A user control used to display a button that allows the user to easily filter the
    /// item list by vault giving them the ability to select all vaults or just a single
    /// user specified vault.
    /// </summary>
    public sealed partial class VaultSwitcher : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VaultSwitcher"/> class.
        /// </summary>
        public VaultSwitcher()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Occurs when the switcher is closed.
        /// </summary>
        public event Action Closed;

        /// <summary>
        /// Gets or sets a value indicating whether this instance uses a compact representation of the currently selcted vault.
        /// </summary>
        /// <value><c>true</c> if this instance is compact; otherwise, <c>false</c>.</value>
        public bool IsCompact { get; set; }

        /// <summary>
        /// Shows the choices available in the picker - usually triggered via user-input, but available publicly
        /// since the control is a self-contained picker modal and may need to be displayed by a host in some
        /// cases (like from the keyboard-driven palette).
        /// </summary>
        public void ShowChoices()
        {
            DataTemplate allVaultsTemplate = (DataTemplate)Resources["AllVaultsTemplate"];
            DataTemplate accountTemplate = (DataTemplate)Resources["AccountTemplate"];
            DataTemplate vaultTemplate = (DataTemplate)Resources["VaultTemplate"];
            Style vaultButtonStyle = (Style)Resources["VaultButtonStyle"];
            Style focusedVaultButtonStyle = (Style)Resources["FocusedVaultButtonStyle"];

            // The host hook takes precedence. Without it, only a filter holding exactly one id
            // counts as a current vault; an empty or multi-id filter leaves this null, meaning all
            // vaults.
            long? currentVaultId = default(long?);
            if (GetCurrentVaultId != null)
            {
                currentVaultId = GetCurrentVaultId();
            }
            else
            {
                if (DataContext is DisplayContext context)
                {
                    if (context.FilterByVaultId.Count == 1)
                        currentVaultId = context.FilterByVaultId[0];
                }
            }

            // Declared before the buttons because their click handlers capture it. It is assigned
            // below, before any click can happen.
            Popup popup = null;

            StackPanel stackPanel = new StackPanel();

            Button allVaultsButton = new Button
                                      {
                                          Style = vaultButtonStyle,
                                          Content = 0,
                                          ContentTemplate = allVaultsTemplate
                                      };
            AutomationProperties.SetName(allVaultsButton, VaultExtensions.GetTitleWithAccount((VaultData) null));
            AutomationProperties.SetItemType(allVaultsButton, "vault");
            allVaultsButton.Click += (_, __) =>
                                      {
                                          popup.IsOpen = false;
                                          SelectVault(null);
                                      };
            // Swapping the style on focus shows where the keyboard is; losing focus restores it.
            allVaultsButton.GotFocus += (_, __) => allVaultsButton.Style = focusedVaultButtonStyle;
            allVaultsButton.LostFocus += (_, __) => allVaultsButton.Style = vaultButtonStyle;
            stackPanel.Children.Add(allVaultsButton);
            // Starts at the all-vaults entry, so focus lands there when the current id is null or
            // matches no listed vault.
            Button currentVaultButton = allVaultsButton;

            // Each call builds a new list from fresh snapshots, so vaults or accounts added since
            // the last call appear.
            List<VaultData> sortedVaults = The.VaultManager.GetVaultDataSnapshot();
            foreach (Account account in The.AccountManager.GetSortedAccountsSnapshot())
            {
                List<VaultData> accountVaults = account.GetSortedVaultData(sortedVaults);

                // Accounts without vaults get no header, so the list never shows an empty group.
                if (accountVaults.Count == 0)
                    continue;

                var accountPresenter = new ContentPresenter
                                        {
                                            HorizontalAlignment = HorizontalAlignment.Stretch,
                                            Content = account,
                                            ContentTemplate = accountTemplate
                                        };
                AutomationProperties.SetName(accountPresenter, account.Data?.Title ?? "");
                AutomationProperties.SetItemType(accountPresenter, "account");
                stackPanel.Children.Add(accountPresenter);

                foreach (VaultData vault in accountVaults)
                {
                    var vaultButton = new Button
                                       {
                                           Style = vaultButtonStyle,
                                           Content = vault,
                                           ContentTemplate = vaultTemplate
                                       };
                    AutomationProperties.SetName(vaultButton, VaultExtensions.GetTitleWithAccount(vault));
                    AutomationProperties.SetItemType(vaultButton, "vault");
                    vaultButton.Click += (_, __) =>
                        {
                            popup.IsOpen = false;
                            SelectVault(vault.Id);
                        };
                    vaultButton.GotFocus += (_, __) => vaultButton.Style = focusedVaultButtonStyle;
                    vaultButton.LostFocus += (_, __) => vaultButton.Style = vaultButtonStyle;
                    stackPanel.Children.Add(vaultButton);

                    // A null current id compares unequal to every vault id, so the all-vaults
                    // entry keeps the focus.
                    if (vault.Id == currentVaultId)
                    {
                        currentVaultButton = vaultButton;
                    }
                }
            }

            // IsOpen is set in the initializer, so the popup opens as it is built. VerticalOffset
            // and MinWidth place it below the button and at least as wide.
            popup = new Popup
            {
                Child = new Border
                {
                    Background = SystemColors.ControlLightLightBrush,
                    BorderBrush = SystemColors.MenuHighlightBrush,
                    BorderThickness = new Thickness(1.0, 0.0, 1.0, 1.0),
                    Child = new ScrollViewer
                    {
                        Content = stackPanel,
                        Foreground = SystemColors.ControlTextBrush,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        PanningMode = PanningMode.VerticalOnly
                    }
                },
                Placement = PlacementMode.RelativePoint,
                PlacementTarget = Button,
                VerticalOffset = Button.ActualHeight,
                StaysOpen = false,
                IsOpen = true,
                MinWidth = Button.ActualWidth
            };
            popup.KeyDown += (_, keyEventArgs) =>
                              {
								                  if (keyEventArgs.Key == Key.Escape)
                                  {
                                      // Marked handled so Escape closes only the popup and does
                                      // not reach the host.
                                      keyEventArgs.Handled = true;
                                      popup.IsOpen = false;
                                  }
                              };
            // Raised on every close path: choosing an entry, Escape, or clicking outside.
            popup.Closed += (_, __) => { this.Closed?.Invoke(); };
            // Focus is set after the popup is open so the chosen entry can receive keyboard focus.
            currentVaultButton.Focus();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ShowChoices();
        }

        private void SelectVault(long? id)
        {
            // When the host supplies the hook, the DataContext filter is left untouched.
            if (OnVaultSelected != null)
            {
                OnVaultSelected(id);
                return;
            }

            if (DataContext is DisplayContext context)
            {
                // Cleared first so the filter holds at most one id; no id means all vaults.
                context.FilterByVaultId.Clear();
                if (id != null)
                {
                    context.FilterByVaultId.Add((long)id);
                }
                context.RefreshIfPending();
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing stops an old context from changing this control's display.
            if (e.OldValue is DisplayContext oldValue)
            {
                oldValue.FilterByVaultId.CollectionChanged -= FilterByVaultId_CollectionChanged;
            }

            if (e.NewValue is DisplayContext displayContext)
            {
                displayContext.FilterByVaultId.CollectionChanged += FilterByVaultId_CollectionChanged;
                // Attaching raises no change, so a Reset is simulated to show the new context's
                // current filter at once.
                FilterByVaultId_CollectionChanged(displayContext.FilterByVaultId, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

		// Called whenever the FilterByVaultId collection of our DataContext is changed.  We
		// synchronize this UI element to disply the current Vault selection.
		private void FilterByVaultId_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
            VaultData vaultData = null;
            // A specific vault is shown only for a single-id filter whose vault has data; anything
            // else shows all vaults.
            if (sender is System.Collections.ObjectModel.ObservableCollection<long> filtersByVaultId && filtersByVaultId.Count == 1)
                vaultData = The.VaultManager[filtersByVaultId[0]].Data;

            if (vaultData != null)
            {
                CurrentVault.Content = vaultData;
                // IsCompact is read only here, so changing it takes effect at the next filter
                // change.
                CurrentVault.ContentTemplate = (DataTemplate) Resources[(IsCompact ? "CompactCurrentVaultTemplate" : "CurrentVaultTemplate")];
                AutomationProperties.SetName(Button, $"vault switcher, {VaultExtensions.GetTitleWithAccount(vaultData)}");
            }
			else
            {
                CurrentVault.Content = 0;
                CurrentVault.ContentTemplate = (DataTemplate) Resources[(IsCompact ? "CompactAllVaultsTemplate" : "AllVaultsTemplate")];
                AutomationProperties.SetName(Button, $"vault switcher, {VaultExtensions.GetTitleWithAccount(null)}");
            }
        }

        /// <summary>
        /// A hook the host can use to react to vault selections and update whatever it is doing with them.
        /// </summary>
        public Action<long?> OnVaultSelected;

        /// <summary>
        /// A hook the host can use to give us metadata about the current vault, if any.  If not set,
        /// the switcher will use the DataContext to figure it out.
        /// </summary>
        public Func<long?> GetCurrentVaultId;
    }
}
