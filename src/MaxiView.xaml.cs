/*
 * Hosts the main three-pane screen: the column splitter layout, keyboard shortcuts, the new-item
 * and share buttons, zoom and folder drop. The item list is drawn through Render, which hands
 * SetShareButtonState to the list so the share button can be restyled from any thread. Column
 * widths are read back on Loaded and written out on Unloaded, and the window's Deactivated handler
 * is attached and detached at those same two points. Reveal-all state in the details pane is
 * switched on by holding Ctrl+Alt and switched off on key release or window deactivation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace TalroNix.OnePassword
{
	internal sealed partial class MaxiView : UserControl, ISaveLayout
	{

		void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Renders only once initialization has finished and the context is a ScreenMaxi, so a
			// context set during construction or of another type draws nothing.
			if (this.IsInitialized && this.DataContext is ScreenMaxi)
				this.Render();
		}

		/// <summary>
		/// Points added to FontSizeBase; the zoom commands keep it between 0 and 8, though the
		/// value read from settings at construction is applied as it is.
		/// </summary>
		private int FontSizeDelta = 3;
		private double FontSizeBase;
		private const int DefaultFontSizeDelta = 3;
		private System.Windows.Style DefaultShareButtonStyle;

		public MaxiView(MaxiContext maxiContext)
		{
			InitializeComponent();
			App.Current.Workspace.Screen.CreateMaxi(maxiContext);

			// FontSizeBase is captured before any delta is applied, so later deltas replace the
			// offset instead of adding up. Example: base 12 with delta 3 gives 15, and one zoom-in
			// gives 16, not 19.
			this.FontSizeBase = this.FontSize;
			this.SetFontSizeDelta(The.Settings.FontSizeDelta);
		}

		const string LayoutRootConfigurationKey = "maxi_splitters";

		/// <summary>
		/// Save the width of the sidebar and itemlist columns in the windows' layout.
		/// </summary>
		public void SaveLayout()
		{
			System.Windows.GridLengthConverter converter = new System.Windows.GridLengthConverter();
			// Each column width becomes its invariant string and the strings are joined with bars,
			// e.g. 220 px, 300 px and one star give "220|300|*".
			string columnWidthSerialization = string.Join("|", SplitView.ColumnDefinitions.Select(columnDefinition => converter.ConvertToInvariantString(columnDefinition.Width)));
			The.Settings.SetWindowLayout(LayoutRootConfigurationKey, new Newtonsoft.Json.Linq.JObject
				{
				   { "splitters", columnWidthSerialization }
				});
		}

		private void Render()
		{
			this.ItemListView.Render(this.SetShareButtonState);
		}

		// Restore persisted column widths
		void RestoreLayout()
		{
			System.Windows.GridLengthConverter converter = new System.Windows.GridLengthConverter();

			// Restore the layout
			string[] columnWidths = (Json.GetString(The.Settings.GetWindowLayout(LayoutRootConfigurationKey), "splitters") ?? "").Split('|');
			try
			{
				// Math.Min lets a saved list that is longer or shorter than the current columns be
				// applied as far as both reach.
				for (int i = 0; i < Math.Min(SplitView.ColumnDefinitions.Count, columnWidths.Length); i++)
				{
					// A non-GridLength result is skipped; a FormatException from the converter
					// ends the loop, leaving that column and those after it at their current
					// widths.
					if (converter.ConvertFromInvariantString(columnWidths[i] ?? "") is System.Windows.GridLength splitter)
						SplitView.ColumnDefinitions[i].Width = splitter;
				}
			}
			catch (FormatException) { }
		}

		void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			this.RestoreLayout();
			System.Windows.Window.GetWindow(this).Deactivated += this.MaxiView_Deactivated;
		}

		void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			this.SaveLayout();
			var window = Window.GetWindow(this);
			if (window != null)
				window.Deactivated -= this.MaxiView_Deactivated;
		}

		private void MaxiView_Deactivated(object sender, EventArgs e)
		{
			// Hidden values that were revealed stay visible no longer than the window keeps focus.
			if (GetDetailsControl() is IRevealAll all && all.IsRevealingAll)
				all.ConcealAll();
		}

		private void SortButton_Click(object sender, RoutedEventArgs e)
		{
			Button button = (Button)sender;
			ContextMenu menu = button.ContextMenu;
			// The menu is enabled and opened by hand so a left click shows it, not only a right
			// click.
			menu.IsEnabled = true;
			menu.IsOpen = true;
			e.Handled = true;
		}

		private void ShareButton_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			this.Render();
			// The click is forwarded only while the button wears the style SetShareButtonState
			// stored as its default; after a non-empty message swaps in the highlighted style, it
			// is not forwarded.
			if (this.ShareButton.Style == this.DefaultShareButtonStyle)
			{
				this.ItemListView.ShareButtonClick(sender);
			}
		}

		private void SortButton_Loaded(object sender, RoutedEventArgs e)
		{
			Button button = (Button)sender;
			button.ContextMenu.PlacementTarget = button;
			button.ContextMenu.IsEnabled = true;
		}

		private async void This_KeyDown(object sender, KeyEventArgs e)
		{
			// Ctrl+Shift+C needs both modifier flags and a ScreenMaxi; the item is decrypted here
			// rather than taken from the details pane.
			if (e.Key == Key.C && e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift) && e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control) && App.Current.Workspace.Screen.Maxi is ScreenMaxi screenMaxi)
			{
				// Ctrl+Shift+C > offer to copy the user name or password of the selected item
				e.Handled = true;
				ScreenItem currentItem = screenMaxi.ItemList.SelectedItem;
				// No menu appears when nothing is selected, the vault cannot be read, decryption
				// fails or no field has a value.
				if (currentItem == null || !currentItem.Vault.Permissions.CanRead) return;
				ImDecryptedItem item = await currentItem.Vault.DecryptItemAsync(currentItem.ItemId);
				if (!item.IsSuccessfull) return;
				DetailRam details = new DetailRam(item.DetailsJson);
				System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
				foreach (LoginFieldRam field in details.LoginFields)
				{
					if (field.IsUserName && field.Value != null)
						menu.Items.Add(new System.Windows.Controls.MenuItem {
							Header = "Copy user name",
							DataContext = field.Value
						});
					if (field.IsPassword && field.Value != null)
						menu.Items.Add(new System.Windows.Controls.MenuItem {
							Header = "Copy password",
							DataContext = field.Value
						});
				}
				if (menu.Items.Count == 0) return;
				// Each handler copies the string stored in its own item's DataContext.
				foreach (System.Windows.Controls.MenuItem runtimeMenuItem in menu.Items)
					runtimeMenuItem.Click += (_, __) => The.AppHost.CopyToClipboard((string)runtimeMenuItem.DataContext);
				menu.IsOpen = true;
			}
			else
			{
				switch (e.Key)
				{
					case Key.Escape:
						if (App.Current.Workspace.Screen.Maxi?.Details is ItemEditModel)
						{
							e.Handled = true;
							App.Current.Workspace.Screen.CancelEdit();
						}
						break;
					case Key.F12:
						e.Handled = true;
						this.ShowDevTools();
						break;
					case Key.LeftAlt:
					case Key.RightAlt:
					case Key.LeftCtrl:
					case Key.RightCtrl:
						// Runs on a press of Alt or Ctrl, and reveals only when exactly Ctrl and
						// Alt are down together, with no other modifier.
						if (!(GetDetailsControl() is IRevealAll revealAll && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt)))
							break;
						e.Handled = true;
						revealAll.RevealAll();
						break;
					default:
						break;
				}
			}
		}

		private void This_KeyUp(object sender, KeyEventArgs e)
		{
			// Releasing either key, or adding another modifier, conceals again.
			if (GetDetailsControl() is IRevealAll revealAll && revealAll.IsRevealingAll && Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Alt))
			{
				revealAll.ConcealAll();
				e.Handled = true;
			}
		}

		private async void ShowDevTools()
		{
			// Does nothing when no item is selected.
			if (App.Current.Workspace.Screen.Maxi is ScreenMaxi maxi && maxi.ItemList.SelectedItem != null)
			{
				// The developer window shows The.ItemManager's item of the same row. Its team
				// accounts' vaults and keys are read first, and the items again, so that the window
				// finds the item's vault key and sees the item as it is now.
				var itemId = maxi.ItemList.SelectedItem.ItemId;
				await The.AccountManager.ReloadAccountsAsync(false);
				The.ItemManager.Reset();
				The.ItemManager.Refresh();
				UI.DevToolsWindow.Show(The.ItemManager[itemId]);
			}
		}

		private DependencyObject GetDetailsControl()
		{
			// Takes the first visual child twice, reaching the root of whatever the content
			// control is currently showing.
			return GetChildOfVisual(GetChildOfVisual(this.DetailsContentControl));
		}

		private void VaultSwitcherCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;
			this.SidebarView.VaultListButton.ShowPopup();
		}

		private void FindCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			this.ItemListView.SearchBox.Focus();
			this.ItemListView.SearchBox.SelectAll();
		}

		private void NewCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ScreenVault vault = App.Current.Workspace.Screen.VaultToAddItems;
			if (vault == null) return;
			ContextMenu menu = new ContextMenu()
			{
				Placement = PlacementMode.Bottom,
				PlacementTarget = this.NewItemButton,
				IsTextSearchEnabled = true
			};
			var visibilityConverter = (System.Windows.Data.IValueConverter)this.FindResource("VisibilityConverter");
			MenuItem itemToFocus = null;
			// Glyphs come from a font embedded in the application's resources.
			FontFamily fontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./resources/#opw");
			foreach (ScreenCategory category in vault.Account.Categories)
			{
				// This category is left out of the list for local accounts only; for cloud
				// accounts it stays in the list and also gets the import entry below.
				if (category.Account.IsLocal && category.CategoryUuid == "006") continue;
				MenuItem menuItem = new MenuItem() { DataContext = category, IsEnabled = true, Icon = new TextBlock { Text = WorkspaceLink.GetCategoryGlyphForLightBackground(category.CategoryUuid), FontFamily = fontFamily, VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center } };
				// Categories whose IsHidden is true are hidden through the inverted visibility
				// converter, and TextSearch lets typing jump to a SingularName.
				menuItem.SetBinding(MenuItem.VisibilityProperty, new Binding("IsHidden") { Converter = visibilityConverter, ConverterParameter = "invert" });
				TextSearch.SetTextPath(menuItem, "SingularName");
				menuItem.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding { Path = new PropertyPath("SingularName") });
				menuItem.Click += (object _, RoutedEventArgs __) => vault.AddItem(category);
				// The first item added is remembered so keyboard focus can land on it.
				if (menu.Items.Count == 0) itemToFocus = menuItem;
				menu.Items.Add(menuItem);
			}

			// Add document menu entry for cloud items only
			if (vault.Account.IsCloud)
			{
				var documentCategory = vault.Account.Categories.FirstOrDefault(x => x.CategoryUuid == "006");
				if (documentCategory != null)
				{
					var addDocumentFiles = new MenuItem()
					{
						Header = "Import files as Documents...",
						IsEnabled = true
					};

					addDocumentFiles.Click += async (object _, RoutedEventArgs __) => await AddDocumentsAsync(vault, documentCategory);

					menu.Items.Add(new Separator());
					menu.Items.Add(addDocumentFiles);
				}
			}

			menu.IsEnabled = true;
			menu.IsOpen = true;
			// Focus is queued at Background priority so it is set only after the menu has opened
			// and laid out its items.
			itemToFocus?.Dispatcher.InvokeAsync(() => itemToFocus.Focus(), System.Windows.Threading.DispatcherPriority.Background);
		}

		private void PropertiesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;
			if (this.GetDetailsControl() is ItemViewer itemViewer)
				itemViewer.Edit();
		}

		private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;
			if (this.GetDetailsControl() is ItemEditor itemEditor)
				itemEditor.Save();
		}

		private void IncreaseZoom_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Don't go over 8
			if (this.FontSizeDelta < 8)
				this.SetFontSizeDelta(this.FontSizeDelta + 1);
		}

		private void DecreaseZoom_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Don't go under zero
			if (this.FontSizeDelta > 0)
				this.SetFontSizeDelta(this.FontSizeDelta - 1);
		}

		private void ResetFontSize_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Reset returns to the default delta of 3 and saves it, not to zero.
			this.SetFontSizeDelta(MaxiView.DefaultFontSizeDelta);
		}

		/// <summary>
		/// Applies the font size delta to the view and persists it in the settings
		/// </summary>
		private void SetFontSizeDelta(int delta)
		{
			this.FontSizeDelta = delta;
			this.FontSize = this.FontSizeBase + this.FontSizeDelta;
			// Each change, including the one at construction, is written to settings at once.
			The.Settings.SetFontSizeDelta(this.FontSizeDelta);
		}

		/// <summary>
		/// Adds a new document object.
		/// </summary>
		/// <remarks>
		/// Opens a file selector dialog so the user can pick the document to add.
		/// </remarks>
		private async Task AddDocumentsAsync(ScreenVault vault, ScreenCategory documentCategory)
		{
			var dialog = new OpenFileDialog()
			{
				Filter = "All files|*.*",
				Multiselect = true
			};

			// A cancelled dialog adds nothing; several files may be picked and are all passed to
			// one upload act.
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			var act = new UploadFilesAsDocumentsAct();
			await act.ExecuteAsync(vault, documentCategory, dialog.FileNames.ToList());
		}

		void UserControl_Drop(object sender, DragEventArgs e)
		{
			var files = e.Data.GetData(DataFormats.FileDrop) as string[];
			if (files == null || files.Length == 0) return;
			// Only the first dropped path is considered, and only when it is an existing folder.
			string folder = files[0];
			if (!System.IO.Directory.Exists(folder)) return;
			e.Handled = true;
			// The folder goes to the application-wide CreateLocalVaultCommand resource if it
			// exists and accepts it.
			if (Application.Current.Resources["CreateLocalVaultCommand"] is ICommand command && command.CanExecute(folder))
				command.Execute(folder);
		}

		void SetShareButtonState(string message)
		{
			// Marshalled through the dispatcher so the list may report from any thread.
			this.Dispatcher.InvokeAsync(() =>
			{
				try
				{
					// The first call saves the button's original style; later calls base the
					// highlighted style on it and use it to restore.
					if (this.DefaultShareButtonStyle == null) this.DefaultShareButtonStyle = this.ShareButton.Style;
					if (String.IsNullOrEmpty(message))
					{
						// An empty or null message removes the highlight and returns the plain
						// tooltip.
						this.ShareButton.Style = this.DefaultShareButtonStyle;
						this.ShareButton.ToolTip = "Share";
					}
					else
					{
						var shareButtonWithActiveTooltipStyle = new System.Windows.Style(typeof(System.Windows.Controls.Button), this.DefaultShareButtonStyle);
						shareButtonWithActiveTooltipStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Button.BackgroundProperty, new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F7F7F3"))));
						var tooltip = new System.Windows.Controls.ToolTip
						{
							Content = message,
							PlacementTarget = this.ShareButton,
							Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
						};
						// A short 200 ms delay makes the message tooltip appear quickly on hover.
						System.Windows.Controls.ToolTipService.SetInitialShowDelay(this.ShareButton, 200);

						// Set the shareButton tooltip to the tooltip above
						this.ShareButton.ToolTip = tooltip;

						// Override the shareButton style to have a more obvious background colour
						this.ShareButton.Style = shareButtonWithActiveTooltipStyle;
					}
				}
				catch (System.InvalidOperationException) { }
			});
		}

		private void SidebarView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				// Right arrow moves focus from the sidebar to the item list's search box.
				case Key.Right:
					e.Handled = true;
					this.ItemListView.SearchBox.Focus();
					break;
			}
		}

		internal static DependencyObject GetChildOfVisual(DependencyObject dependencyObject)
		{
			// Returns null when the element has no visual children.
			return VisualTreeHelper.GetChildrenCount(dependencyObject) > 0 ? VisualTreeHelper.GetChild(dependencyObject, 0) : null;
		}
	}
}
