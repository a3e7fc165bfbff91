/*
 * Edits a password or one-time-code field bound to an IPassword DataContext. A field that cannot
 * be revealed gets NoEditTemplate. Otherwise a masked PasswordBox shows a fixed placeholder, and
 * focusing it sets IsRevealed; the TextBox that loads afterwards takes focus and conceals again on
 * losing focus if settings ask. A generator popup writes generated passwords into the model and
 * restores focus when it closes. A scan menu reads a code from the clipboard, an image file or a
 * screen capture and stores it in a SectionTotpFieldPart model.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Point = System.Windows.Point;

namespace TalroNix.OnePassword
{
	public partial class PasswordFieldEditControl : UserControl
	{
		public static readonly DependencyProperty TextBoxStyleProperty = DependencyProperty.Register(nameof(TextBoxStyle), typeof(Style), typeof(PasswordFieldEditControl));
		public static readonly DependencyProperty PasswordBoxStyleProperty = DependencyProperty.Register(nameof(PasswordBoxStyle), typeof(Style), typeof(PasswordFieldEditControl));

		public Style TextBoxStyle
		{
			get => (Style)GetValue(TextBoxStyleProperty);
			set => SetValue(TextBoxStyleProperty, value);
		}

		public Style PasswordBoxStyle
		{
			get => (Style)GetValue(PasswordBoxStyleProperty);
			set => SetValue(PasswordBoxStyleProperty, value);
		}

		public PasswordFieldEditControl()
		{
			InitializeComponent();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			UpdatePasswordLayoutHost();
		}

		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			UpdatePasswordLayoutHost();
		}

		private void UpdatePasswordLayoutHost()
		{
			// Runs on load and on each DataContext change; a null or non-IPassword DataContext
			// counts as not revealable.
			if (!((DataContext as IPassword)?.CanReveal ?? false))
				ContentPresenter.ContentTemplate = (DataTemplate)Resources["NoEditTemplate"];
		}

		private void PasswordBox_Loaded(object sender, RoutedEventArgs e)
		{
			var passwordBox = (PasswordBox)sender;
			// The box never holds the real value: any non-empty password shows ten bullets
			// whatever its length, and an empty one leaves the box empty.
			if (!string.IsNullOrEmpty((DataContext as IPassword)?.Password))
				passwordBox.Password = "••••••••••";
			else
				passwordBox.Password = "";
		}

		private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
		{
			var passwordBox = (PasswordBox)sender;
			if (DataContext is IPassword passwordModel)
			{
				// Set before IsRevealed so that the TextBox loading afterwards gets focus in
				// TextBox_Loaded.
				FocusTextBoxWhenLoaded = true;
				passwordModel.IsRevealed = true;
			}
		}

		/// <summary>
		/// One-shot flag, cleared by the first TextBox_Loaded after it is set.
		/// </summary>
		private bool FocusTextBoxWhenLoaded;

		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			// Concealing happens only when the ConcealPasswords setting is on; otherwise the value
			// stays revealed after editing.
			if (DataContext is IPassword passwordModel && The.Settings.ConcealPasswords)
				passwordModel.IsRevealed = false;
		}

		private void TextBox_Loaded(object sender, RoutedEventArgs e)
		{
			if (FocusTextBoxWhenLoaded)
			{
				FocusTextBoxWhenLoaded = false;

				((UIElement)sender).Focus();
			}
		}

		private async void PasswordGenerator_ClickAsync(object sender, RoutedEventArgs e)
		{
			if (DataContext is IPassword passwordModel)
			{
				LayoutRoot.Focus();

				var passwordGenerator = new PasswordEditorPopup();
				var border = new Border
				{
					Child = passwordGenerator,
					Background = (System.Windows.Media.Brush)App.Current.FindResource("DetailsHeaderFooterBackground"),
					BorderBrush = System.Windows.Media.Brushes.DimGray, BorderThickness = new Thickness(1)
				};
				// Custom placement puts the popup's top-left corner at LayoutRoot's left edge,
				// just below it; StaysOpen false closes it on a click outside.
				var popup = new Popup
				{
					PlacementTarget = LayoutRoot,
					Placement = PlacementMode.Custom,
					CustomPopupPlacementCallback = (popupSize, targetSize, offset)
						=> new[] { new CustomPopupPlacement(new Point(0, targetSize.Height), PopupPrimaryAxis.None) },
					StaysOpen = false,
					Child = border
				};

				// Seeds the generator with the current password before the popup opens.
				passwordGenerator.Text = passwordModel.Password;
				popup.IsOpen = true;
				if (passwordModel.CanReveal)
					passwordModel.IsRevealed = true;

				// Each generated password goes straight into the model, so the field updates while
				// the popup is open.
				passwordGenerator.PasswordGenerated += (password) => passwordModel.Password = password;
				passwordGenerator.KeyDown += (_, keyEventArgs) =>
				{
					if (keyEventArgs.Key == Key.Escape)
					{
						// Handled here so Escape closes only the popup.
						keyEventArgs.Handled = true;
						popup.IsOpen = false;
					}
				};
				popup.Closed += (_, __) =>
				{
					// Conceals again only a revealable field, and only when the setting asks for
					// it.
					if (passwordModel.CanReveal && The.Settings.ConcealPasswords) passwordModel.IsRevealed = false;

					// Deferred to Background priority so the change from concealing is in place;
					// ApplyTemplate makes sure the presenter's content exists before focus moves
					// to its first element.
					ContentPresenter.Dispatcher.BeginInvoke(new Action(() =>
					{
						ContentPresenter.ApplyTemplate();
						ContentPresenter.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
					}), DispatcherPriority.Background);
				};

				passwordGenerator.WordsButton.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));

				// The handlers are attached before generation starts, so any PasswordGenerated
				// raised during it reaches the model.
				await passwordGenerator.GeneratePasswordAsync();
			}
		}

		private void ScanTotp_Click(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement element)
			{
				// A vertical offset of the element's height plus a (0,0) placement puts the menu
				// just under the button; the menu is built anew on each click.
				var popup = new ContextMenu
				{
					Placement = PlacementMode.Custom,
					PlacementTarget = element,
					VerticalOffset = element.ActualHeight,
					CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
					{
						return new[] { new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Vertical) };
					}
				};

				var item = new MenuItem { Header = "From clipboard" };
				item.Click += (_, __) => ScanFromClipboard();
				popup.Items.Add(item);

				item = new MenuItem { Header = "From image file..." };
				item.Click += (_, __) =>
				{
					var dlg = new Microsoft.Win32.OpenFileDialog
					{
						CheckFileExists = true,
						Filter = "Image files|*.png;*.jpg;*.bmp|All files|*.*"
					};
					if (dlg.ShowDialog() == true)
					{
						Bitmap image;
						// A load failure of either caught type is logged and ends the scan.
						try
						{
							image = new Bitmap(dlg.FileName);
							if (image == null)
							{
								The.Console.Warning("No image in file.");
								return;
							}
						}
						catch (ArgumentException ae)
						{
							The.Console.Error($"error scanning file.\n{ae}");
							return;
						}
						catch (FileNotFoundException fe)
						{
							The.Console.Warning($"file to scan is not found.\n{fe}");
							return;
						}

						AcceptScanResult(new BarCodeReader().CaptureAndAnalyzeBarCode(image));
					}
				};
				popup.Items.Add(item);

				item = new MenuItem
				{
					Header = "From my screen",
					ToolTip = "1Password will look for the Setup Code on your screen,&#10;make sure it is is visible for 1Password to find it."
				};
				item.Click += (_, __) =>
				{
					// The window is hidden so it is not in the capture; the Background dispatch
					// plus a 50 ms delay gives it time to disappear first.
					var window = Window.GetWindow(this);
					window.Hide();
					Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
					{
						await System.Threading.Tasks.Task.Delay(50);

						using (var image = WindowExtensions.CaptureScreen())
						{
							// Shown again right after the capture, even when the capture returned
							// null.
							window.Show();

							if (image != null)
							{
								AcceptScanResult(new BarCodeReader().CaptureAndAnalyzeBarCode(image));
							}
						}
					}));
				};
				popup.Items.Add(item);

				// Every item is enabled explicitly before the menu opens.
				foreach (MenuItem mi in popup.Items)
				{
					mi.IsEnabled = true;
				}
				popup.IsOpen = true;
			}
		}

		private void ScanFromClipboard()
		{
			// Clipboard content that is not a Bitmap counts as no image and is only logged.
			if (!(System.Windows.Forms.Clipboard.GetImage() is Bitmap image))
			{
				The.Console.Warning("No image in clipboard.");
				return;
			}
			AcceptScanResult(new BarCodeReader().CaptureAndAnalyzeBarCode(image));
		}

		private void AcceptScanResult(string value)
		{
			// Blank or null results are dropped. A value is stored only when the DataContext is a
			// SectionTotpFieldPart, and focus then goes to the presenter's first visual child.
			if (!string.IsNullOrWhiteSpace(value))
			{
				if (DataContext is SectionTotpFieldPart totp)
				{
					totp.Password = value;
					if (System.Windows.Media.VisualTreeHelper.GetChild(ContentPresenter, 0) is UIElement content)
						content.Focus();
				}
			}
		}
	}
}
