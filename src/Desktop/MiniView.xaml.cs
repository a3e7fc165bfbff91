/*
 * Code-behind for the compact item view: a tab control of item lists, a vault tab, search and a
 * settings menu. The constructor needs the caller and picks the starting tab from it.
 * SetDisplayContext then supplies the filter that decides the vault tab icon. Mouse presses on
 * empty areas drag the host window, and Alt+digit switches tabs.
 */
using TalroNix.OnePassword.Browsers;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalroNix.OnePassword.Desktop
{
	public partial class MiniView : UserControl
	{
		public static readonly DependencyProperty CallerProperty =
			DependencyProperty.Register(
				nameof(Caller),
				typeof(IMiniCaller),
				typeof(MiniView));

		public IMiniCaller Caller
		{ get { return (IMiniCaller)GetValue(CallerProperty); } set { SetValue(CallerProperty, value); } }

		public static readonly DependencyProperty DisplayContextProperty =
			DependencyProperty.Register(
				nameof(DisplayContext),
				typeof(DisplayContext),
				typeof(MiniView));

		public DisplayContext DisplayContext
		{ get { return (DisplayContext)GetValue(DisplayContextProperty); } set { SetValue(DisplayContextProperty, value); } }

		public MiniView(IMiniCaller caller, IProcessInformation processInformation)
		{
			Caller = caller ?? throw new ArgumentNullException(nameof(caller));

			InitializeComponent();

			// The caller is assigned before this call because the default tab depends on
			// Caller.ShowLoginsByDefault.
			SelectDefaultTab();

			AllItemsMiniList.SetProcessInformation(processInformation);
			LoginsMiniList.SetProcessInformation(processInformation);
			CreditCardsMiniList.SetProcessInformation(processInformation);
			IdentitiesMiniList.SetProcessInformation(processInformation);
			PasswordsMiniList.SetProcessInformation(processInformation);

			// Passing true makes this handler run even for presses that child controls already
			// handled, which lets the drag logic below decide for itself.
			AddHandler(UserControl.MouseLeftButtonDownEvent, new MouseButtonEventHandler(UserControl_MouseLeftButtonDown), true);
		}

		public void SetDisplayContext(DisplayContext displayContext)
		{
			DisplayContext = displayContext;
			DisplayContext.RefreshIfPending();
			UpdateSelectedVault();
		}

		void SelectDefaultTab()
		{
			if (Caller.ShowLoginsByDefault)
			{
				LoginsTab.IsSelected = true;
			}
			else
			{
				AllItemsTab.IsSelected = true;
			}
		}

		/// <summary>
		/// Uses the first vault in the filter; 0 means no vault, which gives no icon. A header with
		/// no icon bytes gets the glyph template; otherwise it gets the image template.
		/// </summary>
		void UpdateSelectedVault()
		{
			var vaultId = DisplayContext?.FilterByVaultId.FirstOrDefault() ?? 0L;
			var vault = (vaultId != 0) ? The.VaultManager[vaultId].Data : null;

			if (VaultTab.Header is MiniTab.Value headerValue)
			{
				headerValue.IconBytes = vault?.IconBytes;
				VaultTab.HeaderTemplate = (DataTemplate)Resources[headerValue.IconBytes == null ? "TabGlyphDataTemplate" : "TabImageDataTemplate"];
			}
		}

		void SearchBox_GotFocus(object sender, RoutedEventArgs e)
		{
			((TextBox)sender).SelectAll();
		}

		void GeneratePassword_Click(object sender, RoutedEventArgs e)
		{
			PasswordGeneratorWindow.ShowNew();
		}

		void LockMenuItem_Click(object sender, RoutedEventArgs e)
		{
			The.AppHost.Lock("lock button");
		}

		void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (sender is TabControl tabControl)
			{
				if (tabControl.Template.FindName("PART_TabsScroller", tabControl) is ScrollViewer scrollViewer)
				{
					var selectedIndex = (double)tabControl.SelectedIndex;
					// Scrolls in proportion to the selected index. For example, with 5 tabs and a
					// ScrollableHeight of 100, index 2 scrolls to 2 × 100 / 5 = 40.
					var selectedOffset = selectedIndex * (scrollViewer.ScrollableHeight / tabControl.Items.Count);
					scrollViewer.ScrollToVerticalOffset(selectedOffset);
				}

				// Copies each tab's selection into its header value so header templates can show
				// the selected state.
				foreach (TabItem tab in tabControl.Items)
				{
					if (tab.Header is MiniTab.Value header)
					{
						header.IsSelected = tab.IsSelected;
					}
				}
			}
		}

		void ShowMaxi_Click(object sender, RoutedEventArgs e)
		{
			The.AppHost.OpenMaxi();
		}

		void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Drags only for presses no child handled, or presses that landed on a scroll viewer's
			// background. The button check guards DragMove, which needs the left button held down.
			if (!e.Handled || (e.OriginalSource is ScrollViewer))
			{
				if (sender is DependencyObject dependencyObject)
				{
					if (Window.GetWindow(dependencyObject) is Window hostWindow)
					{
						if (Mouse.LeftButton == MouseButtonState.Pressed)
						{
							e.Handled = true;

							hostWindow.DragMove();
						}
					}
				}
			}
		}

		void SettingsButton_Click(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement element)
			{
				var popup = (ContextMenu)Resources["SettingsContextMenu"];
				popup.UpdateLayout();
				popup.PlacementTarget = element;
				popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
				// Places the menu's left edge at the button's right edge, with the menu's bottom
				// aligned to the button's bottom.
				popup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
				{
					return new[] { new System.Windows.Controls.Primitives.CustomPopupPlacement(new Point(targetSize.Width, targetSize.Height - popupSize.Height), System.Windows.Controls.Primitives.PopupPrimaryAxis.None) };
				};
				popup.IsOpen = true;
			}
		}

		void SubmitLoginsMenuItem_Loaded(object sender, RoutedEventArgs e)
		{
			((FrameworkElement)sender).DataContext = Config.One;
		}

		/// <summary>
		/// Saves the chosen vault to config, then refreshes the filter, updates the vault tab icon,
		/// and selects the default tab again.
		/// </summary>
		void VaultList_VaultSelected(long vaultId)
		{
			Config.One.LastMiniVaultId = vaultId;

			DisplayContext.RefreshIfPending();
			UpdateSelectedVault();
			SelectDefaultTab();
		}

		void This_KeyDown(object sender, KeyEventArgs e)
		{
			// With Alt held, WPF reports Key.System and puts the digit in SystemKey. Alt+0 selects
			// the first tab and Alt+3 the fourth; digits past the last tab are ignored.
			if (e.Key == Key.System && (e.SystemKey >= Key.D0 && e.SystemKey <= Key.D9))
			{
				var requestedIndex = (int)e.SystemKey - (int)Key.D0;
				if (requestedIndex < TabControl.Items.Count)
				{
					TabControl.SelectedIndex = requestedIndex;
					e.Handled = true;
				}
			}
		}

		void SaveLoginMenuItem_Click(object sender, RoutedEventArgs e)
		{
			Caller.Browser?.Api.CollectFormsForManualSave();
		}

		void ContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			var saveItem = ((ContextMenu)sender).Items.OfType<MenuItem>().FirstOrDefault(x => x.Name == "SaveLoginMenuItem");
			// Saving a login needs an attached browser, so the item is disabled when there is
			// none.
			saveItem.IsEnabled = (Caller.Browser != null);
		}
	}
}
