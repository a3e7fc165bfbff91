/*
 * Code-behind for a WPF item editor that handles its XAML's clicks, keys, focus and load events
 * and passes edits to the ItemEditModel in DataContext or to App.Current.Workspace.Screen. Adding
 * a field or changing a field's type opens a context menu whose entries build a JObject and hand
 * it to the part. Focus is kept sensible across deleting, moving and creating parts, partly
 * through a FocusOnLoad flag on each part that an element consumes once when it loads. A chosen
 * icon image is decoded, shrunk to fit 256 pixels when larger, or else uploaded as the file's own
 * bytes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	sealed partial class ItemEditor : IRevealAll
	{
		/// <summary>
		/// Records the last RevealAll or ConcealAll call, and is set even when DataContext holds no
		/// ItemEditModel.
		/// </summary>
		public bool IsRevealingAll { get; private set; }

		public ItemEditor()
		{
			this.InitializeComponent();
		}

		public void RevealAll()
		{
			if (this.DataContext is ItemEditModel model)
			{
				// Only parts reporting CanReveal are flipped; other passwords keep whatever state
				// they had.
				foreach (var password in model.Parts.OfType<IPassword>().Where(x => x.CanReveal))
				{
					password.IsRevealed = true;
				}
			}
			this.IsRevealingAll = true;
		}

		public void ConcealAll()
		{
			if (this.DataContext is ItemEditModel model)
			{
				foreach (var password in model.Parts.OfType<IPassword>().Where(x => x.CanReveal))
				{
					password.IsRevealed = false;
				}
			}

			this.IsRevealingAll = false;
		}

		public void Save()
		{
			// The button's IsEnabled also blocks a second save while one is pending; the
			// completion callback re-enables it through the Dispatcher, so the change runs on the
			// UI thread at background priority wherever SaveEdit invokes it.
			if (this.SaveButton.IsEnabled)
			{
				this.SaveButton.IsEnabled = false;
				App.Current.Workspace.Screen.SaveEdit(() => { this.Dispatcher.InvokeAsync(() => this.SaveButton.IsEnabled = true, System.Windows.Threading.DispatcherPriority.Background); });
			}
		}

		Style EditorTextBoxStyle
		{
			get { return (Style)this.Resources["EditorTextBoxStyle"]; }
		}

		void DeleteItem_Click(object sender, RoutedEventArgs e)
		{
			var deleteButton = (Button)sender;
			// The button is not re-enabled here, so repeated clicks cannot start a second delete.
			deleteButton.IsEnabled = false;

			if (this.DataContext is ItemEditModel dc)
			{
				// The item goes to the trash first only when the vault allows it; DeleteEditedItem
				// runs in either case.
				if (dc.Item.Vault.Permissions.CanMoveToTrash)
				{
					App.Current.Workspace.Screen.SetTrashed(true, new[] { dc.Item });
				}
			}

			App.Current.Workspace.Screen.DeleteEditedItem();
		}

		void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			this.Save();
		}

		void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			App.Current.Workspace.Screen.CancelEdit();
		}

		void Value_Loaded(object sender, RoutedEventArgs e)
		{
			// Grid column 1 holds a field's value and any other column its title, so the element
			// takes focus only if its part asked for that side.
			this.PerformFocusOnLoad(sender, Grid.GetColumn((UIElement)sender) == 1 ? FocusOnLoad.Value : FocusOnLoad.Title);
		}

		void PerformFocusOnLoad(object sender, FocusOnLoad focusOnLoad)
		{
			var fe = (FrameworkElement)sender;
			if (fe?.DataContext is IFocusOnLoad part && part.FocusOnLoad == focusOnLoad)
			{
				// Resetting the flag makes the focus happen once, not again each time the element
				// is reloaded.
				part.FocusOnLoad = FocusOnLoad.Nothing;
				fe.Focus();
				if (fe is TextBox textBox)
				{
					// Leaves the caret after the last character with nothing selected.
					textBox.Select(textBox.Text.Length, 0);
				}
			}
		}

		void DeleteButton_Click(object sender, RoutedEventArgs e)
		{
			var fe = (FrameworkElement)sender;
			if (fe?.DataContext is IDeleteable deleteable)
			{
				// The index is taken before Delete because that container goes away; afterwards
				// the same index yields the container of the part that moved into the slot, e.g.
				// deleting the part at index 3 focuses the part now at index 3.
				var containerBeingDeleted = this.ItemParts.ContainerFromElement(fe) as FrameworkElement;
				var indexOfContainerBeingDeleted = this.ItemParts.ItemContainerGenerator.IndexFromContainer(containerBeingDeleted);

				deleteable.Delete();

				containerBeingDeleted = this.ItemParts.ItemContainerGenerator.ContainerFromIndex(indexOfContainerBeingDeleted) as FrameworkElement;
				// If no container exists at that index after the delete, the type test fails and
				// focus is left where it is.
				if (containerBeingDeleted is ContentPresenter presenter)
				{
					var child = VisualTreeHelper.GetChild(presenter, 0);
					// Candidates are user controls and focusable non-button elements among the
					// logical children of the container's template root.
					var children = LogicalTreeHelper.GetChildren(child).OfType<FrameworkElement>().Where(x => x is UserControl || (x.Focusable && !(x is Button)));
					// The second candidate is preferred, and the first is used when only one
					// exists.
					var autoTarget = children.Skip(1).FirstOrDefault() ?? children.FirstOrDefault();
					if (autoTarget != null)
					{
						if (autoTarget is UserControl)
						{
							// A UserControl is not focused itself; focus goes to the first
							// focusable element inside it.
							autoTarget.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
						}
						else
						{
							autoTarget.Focus();
						}
					}
					else
					{
						// With no candidates, focus goes to the first focusable element anywhere
						// in the container.
						containerBeingDeleted.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
					}
				}
			}
		}

		void AddButton_Click(object sender, RoutedEventArgs e)
		{
			// Only a placeholder part gets this menu; choosing an entry makes the part create a
			// real field from the entry's JSON.
			if (((FrameworkElement)sender)?.DataContext is SectionFieldPlaceholderPart part)
			{
				var contextMenu = new ContextMenu()
				{
					PlacementTarget = (UIElement)sender,
					Placement = PlacementMode.Bottom
				};

				// IsChecked marks the entry whose type matches the part's current type, and a
				// click creates the field with focus requested on its title.
				void AddMenuItem<T>(string title, Func<JObject> createJson)
				{
					var menuItem = new MenuItem()
					{
						Header = title,
						IsEnabled = true,
						IsChecked = part.GetType() == typeof(T),
					};
					menuItem.Click += (a, _) => part.Create(createJson(), FocusOnLoad.Title);
					contextMenu.Items.Add(menuItem);
				}

				// Each JSON puts its kind under k, a new short id under n, the part's title under
				// t and the part's text under v.
				AddMenuItem<SectionTextFieldPart>("Text", () => new JObject
				{
					["k"] = "string",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = part.ToString()
				});
				AddMenuItem<SectionUrlFieldPart>("URL", () => new JObject
				{
					["k"] = "URL",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = part.ToString()
				});
				AddMenuItem<SectionEmailFieldPart>("Email", () => new JObject
				{
					["k"] = "email",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = part.ToString()
				});
				// The address kind wraps the text in an object under street instead of storing it
				// directly.
				AddMenuItem<SectionAddressFieldPart>("Address", () => new JObject
				{
					["k"] = "address",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = new JObject { ["street"] = part.ToString() }
				});
				// Date and month/year fields start with an empty v, dropping any typed text.
				AddMenuItem<SectionDateFieldPart>("Date", () => new JObject
				{
					["k"] = "date",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = ""
				});
				AddMenuItem<SectionMonthYearFieldPart>("Month/Year", () => new JObject
				{
					["k"] = "monthYear",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = ""
				});
				// This disabled entry is only a group heading; the two entries under it prefix
				// their n value with TOTP_.
				var header = new MenuItem() { Header = "One-Time Passwords", IsEnabled = false };
				contextMenu.Items.Add(header);
				AddMenuItem<SectionTotpFieldPart>("  from clipboard", () => new JObject
				{
					["k"] = "concealed",
					["n"] = "TOTP_" + Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = part.ToString()
				});
				AddMenuItem<SectionTotpFieldPart>("  from file", () => new JObject
				{
					["k"] = "concealed",
					["n"] = "TOTP_" + Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = part.ToString()
				});
				AddMenuItem<SectionPasswordFieldPart>("Password", () => new JObject
				{
					["k"] = "concealed",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = part.ToString()
				});
				AddMenuItem<SectionPhoneFieldPart>("Phone", () => new JObject
				{
					["k"] = "phone",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = part.ToString()
				});

				if (contextMenu.Items.Count > 0)
				{
					contextMenu.IsOpen = true;
				}
			}
		}

		void ChangeFieldTypeButton_Click(object sender, RoutedEventArgs e)
		{
			// Here the part is an existing field, and ChangeType replaces it with a part of the
			// chosen kind.
			if (((FrameworkElement)sender)?.DataContext is SectionFieldPart part)
			{
				var contextMenu = new ContextMenu()
				{
					PlacementTarget = (UIElement)sender,
					Placement = PlacementMode.Bottom
				};

				// The field's value goes over to the new type: a text field's stored text (a
				// one-time password's secret, not its code), else what the field gives for copying.
				string Value() => part is SectionTextFieldPart ? part.ToString() : (part as IHaveValueForClipboard)?.ValueForClipboard ?? "";

				void AddMenuItem<T>(string title, Func<JObject> createJson)
				{
					var menuItem = new MenuItem()
					{
						Header = title,
						IsEnabled = true,
						IsChecked = part.GetType() == typeof(T),
					};
					menuItem.Click += (_, __) =>
					{
						// A null result means nothing was replaced, so no focus move is queued.
						var newPart = part.ChangeType(createJson());
						if (newPart != null)
						{
							// Queued at background priority, after pending layout work, so the
							// ItemsControl can have generated a container for the new part by the
							// time it is looked up.
							this.ItemParts.Dispatcher.BeginInvoke(new Action(() =>
							{
								if (this.ItemParts.ItemContainerGenerator.ContainerFromItem(newPart) is UIElement container)
								{
									if (container.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)))
									{
										// After focusing the container's first element, focus
										// steps Next up to two more times, stopping early if
										// nothing has keyboard focus or a move fails; with enough
										// elements it lands on the third focusable one.
										for (var i = 0; i < 2 && Keyboard.FocusedElement is UIElement keyboardFocusedElement && keyboardFocusedElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); i++)
										{
										}
									}
								}
							}), System.Windows.Threading.DispatcherPriority.Background);
						}
					};
					contextMenu.Items.Add(menuItem);
				}

				AddMenuItem<SectionTextFieldPart>("Text", () => new JObject
				{
					["k"] = "string",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = Value()
				});
				AddMenuItem<SectionUrlFieldPart>("URL", () => new JObject
				{
					["k"] = "URL",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = Value()
				});
				AddMenuItem<SectionEmailFieldPart>("Email", () => new JObject
				{
					["k"] = "email",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = Value()
				});
				AddMenuItem<SectionAddressFieldPart>("Address", () => new JObject
				{
					["k"] = "address",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = new JObject { ["street"] = Value() }
				});
				// Date and month/year drop the old value, since the text carried over by the other
				// kinds is not reused for them.
				AddMenuItem<SectionDateFieldPart>("Date", () => new JObject
				{
					["k"] = "date",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = ""
				});
				AddMenuItem<SectionMonthYearFieldPart>("Month/Year", () => new JObject
				{
					["k"] = "monthYear",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = ""
				});
				AddMenuItem<SectionTotpFieldPart>("One-Time Password", () => new JObject
				{
					["k"] = "concealed",
					["n"] = "TOTP_" + Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = Value()
				});
				AddMenuItem<SectionPasswordFieldPart>("Password", () => new JObject
				{
					["k"] = "concealed",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = Value()
				});
				AddMenuItem<SectionPhoneFieldPart>("Phone", () => new JObject
				{
					["k"] = "phone",
					["n"] = Uuid.CreateShort(),
					["t"] = part.Title,
					["v"] = Value()
				});

				if (contextMenu.Items.Count > 0)
				{
					contextMenu.IsOpen = true;
				}
			}
		}

		void MonthYearTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			if (((FrameworkElement)sender).DataContext is SectionMonthYearFieldPart part)
			{
				// Runs when the box loses focus, so the part is refreshed once typing ends rather
				// than on each keystroke.
				part.RefreshFromJson();
			}
		}

		void DatePicker_Loaded(object sender, RoutedEventArgs e)
		{
			var picker = (DatePicker)sender;
			// PART_TextBox is the picker template's inner box; it gets the editor style, and its
			// Tag gets the culture's short date pattern in lower case, e.g. "M/d/yyyy" becomes
			// "m/d/yyyy".
			var textBox = (TextBox)picker.Template.FindName("PART_TextBox", picker);
			textBox.Style = this.EditorTextBoxStyle;
			textBox.Tag = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.ToLowerInvariant();
		}

		void ComboBox_Loaded(object sender, RoutedEventArgs e)
		{
			var combo = (ComboBox)sender;
			var textBox = (TextBox)combo.Template.FindName("PART_EditableTextBox", combo);
			textBox.Style = this.EditorTextBoxStyle;
			// Lets an editable combo take focus on load by the same column rule as other value
			// editors.
			this.Value_Loaded(sender, e);
		}

		void HeaderTextBox_Initialized(object sender, EventArgs e)
		{
			((TextBox)sender).Loaded += this.HeaderTextBox_Loaded;
		}

		void HeaderTextBox_Loaded(object sender, RoutedEventArgs e)
		{
			var textBox = (TextBox)sender;
			textBox.Loaded -= this.HeaderTextBox_Loaded;
			textBox.Select(textBox.Text.Length, 0);
			textBox.Focus();
		}

		async void DocumentUpload_ClickAsync(object sender, RoutedEventArgs e)
		{
			if (((FrameworkElement)sender).DataContext is DocumentPart documentPart)
			{
				var openFileDialog = new OpenFileDialog() { Filter = "All files|*.*", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) };
				// A cancelled dialog returns without marking the event handled.
				if (openFileDialog.ShowDialog() != true)
					return;

				e.Handled = true;
				await documentPart.UploadFileAsync(openFileDialog.FileName);
			}
		}

		async void DocumentGrid_DropAsync(object sender, System.Windows.DragEventArgs e)
		{
			if (((FrameworkElement)sender).DataContext is DocumentPart documentPart)
			{
				var files = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
				// Only the first dropped file is uploaded; any others are ignored.
				if (files?.Length > 0)
				{
					e.Handled = true;
					await documentPart.UploadFileAsync(files[0]);
				}
			}
		}

		/// <summary>
		/// Ctrl+Up and Ctrl+Down move focus between editors, while Up or Down arriving as a system
		/// key (as WPF reports them with Alt held) reorders the part itself.
		/// </summary>
		void EnterToMoveUpDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Up when Keyboard.Modifiers == ModifierKeys.Control:
					MoveFocus(FocusNavigationDirection.Up);
					break;
				case Key.Down when Keyboard.Modifiers == ModifierKeys.Control:
					MoveFocus(FocusNavigationDirection.Down);
					break;
				case Key.System:
					switch (e.SystemKey)
					{
						case Key.Up:
							e.Handled = true;
							if (sender is FrameworkElement element && element.DataContext is IMoveable part)
							{
								// The column decides whether the moved part later focuses its
								// value or its title.
								part.MoveUp(Grid.GetColumn(element) == 1 ? FocusOnLoad.Value : FocusOnLoad.Title);
							}
							break;
						case Key.Down:
							e.Handled = true;
							if (sender is FrameworkElement element2 && element2.DataContext is IMoveable part2)
							{
								part2.MoveDown(Grid.GetColumn(element2) == 1 ? FocusOnLoad.Value : FocusOnLoad.Title);
							}
							break;
					}
					break;
			}

			void MoveFocus(FocusNavigationDirection direction)
			{
				// PredictFocus is asked repeatedly in the same direction, skipping elements that
				// are not editors, until a TextBox, PasswordBox, ComboBox or DatePicker is found
				// or the prediction is null; in that last case the key is left unhandled.
				UIElement IsValid(UIElement test) => test.PredictFocus(direction) as UIElement;

				var newElement = (UIElement)sender;
				while (newElement != null)
				{
					newElement = IsValid(newElement);

					if (newElement is TextBox textBox)
					{
						textBox.Focus();
						e.Handled = true;
						break;
					}

					if (newElement is PasswordBox passwordBox)
					{
						passwordBox.Focus();
						e.Handled = true;
						break;
					}

					if (newElement is ComboBox comboBox)
					{
						comboBox.Focus();
						e.Handled = true;
						break;
					}

					if (newElement is DatePicker datePicker)
					{
						datePicker.Focus();
						e.Handled = true;
						break;
					}
				}
			}
		}

		void EditorTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			if (sender is TextBox textBox)
			{
				// Focusing an editor box selects its whole text so typing replaces it.
				textBox.SelectAll();
			}
		}

		void UserControl_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.C when Keyboard.Modifiers == ModifierKeys.Control:
					// The app-level handlers get e.OriginalSource, the element that raised the
					// key, as their sender rather than this control.
					App.Current.CopyButton_Click(e.OriginalSource, e);
					break;
				case Key.R when Keyboard.Modifiers == ModifierKeys.Control:
					App.Current.RevealButton_Click(e.OriginalSource, e);
					break;
				case Key.L when Keyboard.Modifiers == ModifierKeys.Control:
					App.Current.LargeTypeButton_Click(e.OriginalSource, e);
					break;
			}
		}

		void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.DataContext is ItemEditModel model)
			{
				// Runs for each new ItemEditModel, rebuilding the parts' UI whenever the edited
				// model changes.
				model.BuildUi(false);
			}
		}

		/// <summary>
		/// Pairs each AutoSubmits value with the label shown for it in the combo box.
		/// </summary>
		sealed class AutoSubmitValue
		{
			public AutoSubmits Value { get; }
			public string Name { get; }

			public AutoSubmitValue(AutoSubmits value, string name)
			{
				this.Value = value;
				this.Name = name;
			}

			/// <summary>
			/// A single shared static array, so every combo box shows the same three entries in
			/// this order.
			/// </summary>
			public static AutoSubmitValue[] Values = new[]
			  {
	new AutoSubmitValue(AutoSubmits.Default, "Submit when enabled"),
	new AutoSubmitValue(AutoSubmits.Always, "Always submit"),
	new AutoSubmitValue(AutoSubmits.Never, "Never submit"),
	};
		}

		void AutoSubmitComboBox_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is ComboBox comboBox)
			{
				comboBox.ItemsSource = AutoSubmitValue.Values;
			}
		}

		async void ChangeIconButton_Click(object sender, RoutedEventArgs e)
		{
			// Only a header part that has a CustomIconUploadModel accepts a new icon.
			if (sender is FrameworkElement fe && fe.DataContext is HeaderPart part && part.CustomIconUploadModel != null)
			{
				var fileDialog = new OpenFileDialog
				{
					CheckFileExists = true,
					Filter = "Images|*.png;*.jpg;*.gif|All files|*.*"
				};

				if (fileDialog.ShowDialog() == true)
				{
					byte[] content = null;
					using (var stream = fileDialog.OpenFile())
					{
						BitmapDecoder decoder;
						try
						{
							// A format the decoders don't recognise throws NotSupportedException,
							// which leaves decoder null and leads to the error message.
							decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
						}
						catch (NotSupportedException)
						{
							decoder = null;
						}

						var frame = decoder?.Frames.FirstOrDefault();
						if (frame == null)
						{
							MessageBox.Show("Sorry, that file does not contain any usable image.", null, MessageBoxButton.OK, MessageBoxImage.Error);
							return;
						}
						else
						{
							// Larger images are scaled uniformly by the smaller ratio and
							// re-encoded in their own container format, e.g. 1024x512 gives
							// min(0.25, 0.5) = 0.25 and a 256x128 result.
							if (frame.PixelWidth > 256 || frame.PixelHeight > 256)
							{
								var resizedBitmap = new TransformedBitmap(frame, new ScaleTransform(
									scaleX: Math.Min(256d / frame.PixelWidth, 256d / frame.PixelHeight),
									scaleY: Math.Min(256d / frame.PixelWidth, 256d / frame.PixelHeight),
									centerX: frame.PixelWidth / 2d,
									centerY: frame.PixelHeight / 2d));
								var encoder = BitmapEncoder.Create(decoder.CodecInfo.ContainerFormat);
								encoder.Frames.Add(BitmapFrame.Create(resizedBitmap));

								using (var memoryStream = new MemoryStream())
								{
									encoder.Save(memoryStream);
									content = memoryStream.ToArray();
								}
							}
						}
					}

					// Content is still null when the image already fits within 256 pixels, so the
					// file's own bytes are read on a worker thread; an access or I/O error there
					// gives null content, which is passed on as it is.
					if (content == null)
					{
						content = await Task.Run(() =>
						{
							try
							{
								return File.ReadAllBytes(fileDialog.FileName);
							}
							catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
							{
								return null;
							}
						});
					}

					part.UploadIcon(fileDialog.FileName, content);
				}
			}
		}

		void ChangeIconButton_Loaded(object sender, RoutedEventArgs e)
		{
			// Each named template part must exist, or the styling is skipped entirely.
			if (sender is Button button
				&& button.Template.FindName("ShadowBd", button) is Border shadowBorder
				&& button.Template.FindName("border", button) is Border border
				&& button.Template.FindName("contentPresenter", button) is ContentPresenter contentPresenter
				&& button.Template.FindName("MoreActionsButton", button) is Button moreButton
				&& moreButton.Template.FindName("border", moreButton) is Border moreBorder)
			{
				shadowBorder.CornerRadius = new CornerRadius(12);
				border.CornerRadius = new CornerRadius(12);
				contentPresenter.Margin = new Thickness(12, 8, 0, 8);
				// The inner button's right corners use 11 rather than 12 so they sit just inside
				// the outer border's radius.
				moreBorder.CornerRadius = new CornerRadius(0, 11, 11, 0);
			}
		}

		void ClearIconButton_Click(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement fe && fe.DataContext is HeaderPart part && part.CustomIconUploadModel != null)
			{
				// Passing null for both name and content is how this code removes the custom icon.
				part.UploadIcon(null, null);
			}
		}

		void ClearIconButton_KeyDown(object sender, KeyEventArgs e)
		{
			// The Delete key on the clear button does the same as clicking it.
			if (e.Key == Key.Delete && sender is FrameworkElement fe && fe.DataContext is HeaderPart part && part.CustomIconUploadModel != null)
			{
				part.UploadIcon(null, null);
			}
		}

		void TagsTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			if (((FrameworkElement)sender).DataContext is TagsPart part)
			{
				// Like the month/year box, the tags part is refreshed once the box loses focus.
				part.RefreshFromJson();
			}
		}

		void LinkExistingButton_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Button button && button.DataContext is SectionReferencePlaceholderPart referencePlaceholderPart && this.DataContext is ItemEditModel itemEditModel)
			{
				var contextMenu = new ContextMenu()
				{
					PlacementTarget = button,
					Placement = PlacementMode.Bottom,
					IsTextSearchEnabled = true
				};

				ScreenData screen = App.Current.Workspace.Screen;
				var references = itemEditModel.Parts.OfType<SectionReferenceFieldPart>().ToList();
				// Offers items that pass the active compilation filter, are not trashed, are not
				// the edited item, share its vault's account and are not already referenced by one
				// of its fields, sorted by title.
				foreach (var screenItem in screen.ActiveCompilation.Filter(screen.GetAllItems()).Where(screenItem => !screenItem.IsTrashed && screenItem != itemEditModel.Item && screenItem.Vault.Account == itemEditModel.Item.Vault.Account && references.All(x => x.RelatedItem != screenItem)).OrderBy(screenItem => screenItem.Title))
				{
					var image = new Image() { Width = 16, Height = 16, Stretch = Stretch.Uniform };
					// The bindings resolve against the menu item's DataContext, the candidate
					// item, so title, icon and vault tooltip follow that item.
					image.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("ItemImage.ImageSource") { Mode = System.Windows.Data.BindingMode.OneWay });

					var menuItem = new MenuItem() { DataContext = screenItem, Icon = image };
					menuItem.SetBinding(HeaderedItemsControl.HeaderProperty, new System.Windows.Data.Binding("Title") { Mode = System.Windows.Data.BindingMode.OneWay });
					menuItem.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Vault.TitleWithAccount") { Mode = System.Windows.Data.BindingMode.OneWay });
					menuItem.Click += (a, _) => referencePlaceholderPart.Create(screenItem);
					contextMenu.Items.Add(menuItem);
				}

				// An empty list still opens a menu, with one disabled entry explaining that
				// nothing can be linked.
				if (contextMenu.Items.Count == 0)
				{
					contextMenu.Items.Add(new MenuItem() { IsEnabled = false, Header = "No items available to link" });
				}
				contextMenu.IsOpen = true;
			}
		}
	}
}
