/*
 * Binds a WPF item editor to the ItemEditModel held in a MaxiViewModel's Details, and turns its
 * clicks, drops and key presses into calls on that model, its parts or the view model. Render must
 * run first, because Data is set only there and the save, cancel and delete handlers call through
 * it. Field rows live in the ItemParts items control. After a part is deleted, retyped or moved,
 * the handlers find the generated container, or use FocusOnLoad tags, to put keyboard focus back
 * into the row that took its place. RevealAll and ConcealAll flip IsRevealed on each revealable
 * password part.
 */
using Microsoft.Win32;
using System;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.ViewModels;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroNix.OnePassword.UI.Views
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal sealed partial class ItemEditor : IRevealAll
    {
        /// <summary>
        /// The view model last passed to Render. It is null until then, so the save, cancel and
        /// delete handlers depend on Render having run.
        /// </summary>
        private MaxiViewModel Data;
        /// <summary>
        /// Pairs each AutoSubmits value with its display label. Values holds three entries,
        /// Default, Always and Never, in the order the auto-submit combo box lists them once
        /// AutoSubmitComboBox_Loaded assigns it as ItemsSource.
        /// </summary>
        private sealed class AutoSubmitValue { public AutoSubmits Value { get; } public string Name { get; } public AutoSubmitValue(AutoSubmits value, string name) { Value = value; Name = name; } public static AutoSubmitValue[] Values{ get; } =
        {
            new AutoSubmitValue(AutoSubmits.Default, "Submit when enabled")
            , new AutoSubmitValue(AutoSubmits.Always, "Always submit")
            , new AutoSubmitValue(AutoSubmits.Never, "Never submit")
        }; }

        /// <summary>
        /// Set to true by RevealAll and to false by ConcealAll even when DataContext holds no edit
        /// model, so it records the last request, not the actual state of the parts.
        /// </summary>
        public bool IsRevealingAll { get; private set; }

        public ItemEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns at once when given the same view model instance again, so repeated calls don't
        /// reset DataContext or the trash button. A new null argument throws before anything
        /// changes. DataContext becomes Details cast to ItemEditModel, which is null when Details
        /// is another type; the trash button is then collapsed and disabled.
        /// </summary>
        public void Render(MaxiViewModel data)
        {
            if (Data != data)
            {
                Data = data ?? throw new ArgumentNullException(nameof(data));

                var edit = data.Details as ItemEditModel;
                DataContext = edit;
                // True only when the whole chain from edit through Item.Data, Vault.Data and
                // Permissions resolves and CanMoveToTrash is true. Any null along the way gives
                // false.
                bool canMoveToTrash = (edit?.Item.Data?.Vault.Data?.Permissions.CanMoveToTrash == true);

                // Visibility depends only on IsExisting, while enablement depends on permissions.
                // An existing item the user may not trash therefore shows a disabled button with
                // an explanatory tooltip.
                TrashButton.Visibility = edit?.IsExisting == true ? Visibility.Visible : Visibility.Collapsed;
                TrashButton.IsEnabled = canMoveToTrash;
                if (canMoveToTrash)
                {
                    // Clearing the local value, rather than leaving it, removes the
                    // restricted-permissions tooltip that an earlier rendered item may have set.
                    TrashButton.ClearValue(ToolTipService.ToolTipProperty);
                }
                else
                {
                    TrashButton.ToolTip = "Item has restricted permissions";
                }
            }
        }

        /// <summary>
        /// Only parts that implement IPassword and report CanReveal are changed. Other parts keep
        /// their current state.
        /// </summary>
        public void RevealAll()
        {
            if (DataContext is ItemEditModel edit)
            {
                foreach (var p in edit.Parts.OfType<IPassword>().Where(x => x.CanReveal))
                {
                    p.IsRevealed = true;
                }
            }
            IsRevealingAll = true;
        }

        /// <summary>
        /// Mirror of RevealAll: touches the same set of parts and sets IsRevealed back to false.
        /// </summary>
        public void ConcealAll()
        {
            if (DataContext is ItemEditModel edit)
            {
                foreach (var p in edit.Parts.OfType<IPassword>().Where(x => x.CanReveal))
                {
                    p.IsRevealed = false;
                }
            }
            IsRevealingAll = false;
        }

        /// <summary>
        /// SaveButton.IsEnabled doubles as a re-entry guard: a second call while a save is awaiting
        /// finds the button disabled and returns without saving. The finally block re-enables the
        /// button even when SaveEditAsync throws, and the exception still reaches the caller.
        /// </summary>
        public async Task SaveAsync()
        {
            if (SaveButton.IsEnabled)
            {
                SaveButton.IsEnabled = false;
                try
                {
                    await Data.SaveEditAsync();
                }
                finally
                {
                    SaveButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Looked up from this control's own Resources on every access. The cast fails if that
        /// entry is not a Style.
        /// </summary>
        private Style EditorTextBoxStyle => (Style)Resources["EditorTextBoxStyle"];

        /// <summary>
        /// The button is disabled before the await so a second click can't start a second delete.
        /// Nothing here enables it again.
        /// </summary>
        private async void DeleteItem_ClickAsync(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            button.IsEnabled = false;

            await Data.DeleteEditedItemAsync();
        }

        private async void SaveButton_ClickAsync(object sender, RoutedEventArgs e)
        {
            // Marked handled before the save starts so the click does not bubble further up the
            // element tree.
            e.Handled = true;

            await SaveAsync();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Data.CancelEdit();
        }

        /// <summary>
        /// A control in grid column 1 counts as the name cell and one in any other column as the
        /// value cell. Example: a part tagged FocusOnLoad.Name gives focus to its column 1 control,
        /// while its control in another column does not take focus.
        /// </summary>
        private void Value_Loaded(object sender, RoutedEventArgs e)
        {
            PerformFocusOnLoad(sender, Grid.GetColumn((UIElement)sender) == 1 ? FocusOnLoad.Name : FocusOnLoad.Value);
        }

        /// <summary>
        /// Focuses only when the element's data item is IFocusOnLoad and asks for exactly this
        /// target. The request is reset to Nothing before focusing, so a later Loaded on the same
        /// item does not take focus again.
        /// </summary>
        private void PerformFocusOnLoad(object sender, FocusOnLoad focusOnLoad)
        {
            var element = (FrameworkElement)sender;
            if (element?.DataContext is IFocusOnLoad focusOnLoadElementData && focusOnLoadElementData.FocusOnLoad == focusOnLoad)
            {
                focusOnLoadElementData.FocusOnLoad = FocusOnLoad.Nothing;

                element.Focus();
                if (element is TextBox textBox)
                {
                    // Puts the caret after the last character with an empty selection.
                    textBox.Select(textBox.Text.Length, 0);
                }
            }
        }

        /// <summary>
        /// Deletes the part through IDeleteable, then moves focus into whatever container now sits
        /// at the deleted row's index. That is the following row, or nothing when the deleted row
        /// was last and ContainerFromIndex returns null.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var element = (FrameworkElement)sender;
            if (element?.DataContext is IDeleteable deleteable)
            {
                // find the container for our section part
                var item = ItemParts.ContainerFromElement(element) as FrameworkElement;
                // The index must be read before Delete, because once the part is removed its
                // container no longer maps to a position in the list.
                int index = ItemParts.ItemContainerGenerator.IndexFromContainer(item);

                // delete it
                deleteable.Delete();

                // get the container now at the same index
                item = ItemParts.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
                if (item is ContentPresenter presenter)
                {
                    // get the usercontrol which loaded this data template
                    var control = VisualTreeHelper.GetChild(presenter, 0);
                    // Candidates come from the root of the data template under the presenter:
                    // nested user controls plus focusable elements that are not buttons, in
                    // logical-tree order.
                    var children = LogicalTreeHelper.GetChildren(control).OfType<FrameworkElement>().Where(x => x is UserControl || (x.Focusable && !(x is Button)));

                    // When there are at least two candidates the first is skipped, so focus goes
                    // to the second; a lone candidate is used as it is. Example: candidates [A, B,
                    // C] focus B, and [A] focuses A.
                    FrameworkElement firstfocusable = children.Skip(1).FirstOrDefault() ?? children.FirstOrDefault();
                    if (firstfocusable != null)
                    {
                        if (firstfocusable is UserControl uc)
                        {
                            // A UserControl is asked to move focus to its first focusable
                            // descendant instead of taking focus itself.
                            uc.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                        }
                        else
                        {
                            firstfocusable.Focus();
                        }
                    }
                    else
                    {
                        // With no candidate found, focus goes to the first focusable element
                        // inside the row's container.
                        item.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                    }
                }
            }
        }

        /// <summary>
        /// For a placeholder row, builds a pop-up menu below the add button that lists the field
        /// kinds and opens it only when it has entries. The entry whose part type is exactly the
        /// placeholder's own type is shown checked. Each entry carries a JSON factory shaped like
        /// the ones in ChangeFieldTypeButton_Click, using the placeholder's Title and its ToString
        /// text.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var element = (FrameworkElement)sender;
            if (element?.DataContext is SectionFieldPlaceholderPart sectionFieldPlaceholderPart)
            {
                var contextMenu = new ContextMenu { PlacementTarget = element, Placement = PlacementMode.Bottom };
                AddMenuItemType<SectionTextFieldPart>("Text", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "string",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPlaceholderPart.Title,
                    ["v"] = sectionFieldPlaceholderPart.ToString()
                });
                AddMenuItemType<SectionUrlFieldPart>("URL", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "URL",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPlaceholderPart.Title,
                    ["v"] = sectionFieldPlaceholderPart.ToString()
                });
                AddMenuItemType<SectionEmailFieldPart>("Email", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "email",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPlaceholderPart.Title,
                    ["v"] = sectionFieldPlaceholderPart.ToString()
                });
                AddMenuItemType<SectionAddressFieldPart>("Address", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "address",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPlaceholderPart.Title,
                    ["v"] = new Newtonsoft.Json.Linq.JObject { ["street"] = sectionFieldPlaceholderPart.ToString() }
                });
                AddMenuItemType<SectionDateFieldPart>("Date", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "date",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPlaceholderPart.Title,
                    ["v"] = ""
                });
                AddMenuItemType<SectionMonthYearFieldPart>("Month/Year", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "monthYear",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPlaceholderPart.Title,
                    ["v"] = ""
                });
                // A disabled header entry groups the two one-time-password entries below it, whose
                // labels are indented with leading spaces.
                var otpMenu = new MenuItem { Header = "One-Time Passwords", IsEnabled = false };
                contextMenu.Items.Add(otpMenu);
                AddMenuItemType<SectionTotpFieldPart>("  from clipboard", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "concealed",
                    ["n"] = "TOTP_" + Uuid.CreateShort(),
                    ["t"] = sectionFieldPlaceholderPart.Title,
                    ["v"] = sectionFieldPlaceholderPart.ToString()
                });
                AddMenuItemType<SectionTotpFieldPart>("  from file", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "concealed",
                    ["n"] = "TOTP_" + Uuid.CreateShort(),
                    ["t"] = sectionFieldPlaceholderPart.Title,
                    ["v"] = sectionFieldPlaceholderPart.ToString()
                });
                AddMenuItemType<SectionPasswordFieldPart>("Password", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "concealed",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPlaceholderPart.Title,
                    ["v"] = sectionFieldPlaceholderPart.ToString()
                });
                AddMenuItemType<SectionPhoneFieldPart>("Phone", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "phone",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPlaceholderPart.Title,
                    ["v"] = sectionFieldPlaceholderPart.ToString()
                });
                if (contextMenu.Items.Count > 0)
                {
                    contextMenu.IsOpen = true;
                }

                // The check uses exact type equality, so a subclass of T is not shown as checked.
                // Entries are appended in call order, which sets the order of the menu.
                void AddMenuItemType<T>(string title, Func<Newtonsoft.Json.Linq.JObject> createJson)
                {
                    var item = new MenuItem { Header = title, IsEnabled = true, IsChecked = sectionFieldPlaceholderPart.GetType() == typeof(T) };
                    item.Click += (_, __) => { };
                    contextMenu.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Offers the same field kinds for an existing field, with its current type checked.
        /// Choosing one builds a JSON object with a fresh Uuid.CreateShort value under "n", the
        /// field's Title under "t" and its ToString text under "v", and passes it to ChangeType.
        /// Date and month/year start with an empty "v", and address wraps the text under "street".
        /// </summary>
        private void ChangeFieldTypeButton_Click(object sender, RoutedEventArgs e)
        {
            var element = (FrameworkElement)sender;
            if (element?.DataContext is SectionFieldPart sectionFieldPart)
            {
                var contextMenu = new ContextMenu { PlacementTarget = element, Placement = PlacementMode.Bottom };
                AddMenuItemType<SectionTextFieldPart>("Text", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "string",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPart.Title,
                    ["v"] = sectionFieldPart.ToString()
                });
                AddMenuItemType<SectionUrlFieldPart>("URL", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "URL",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPart.Title,
                    ["v"] = sectionFieldPart.ToString()
                });
                AddMenuItemType<SectionEmailFieldPart>("Email", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "email",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPart.Title,
                    ["v"] = sectionFieldPart.ToString()
                });
                AddMenuItemType<SectionAddressFieldPart>("Address", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "address",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPart.Title,
                    ["v"] = new Newtonsoft.Json.Linq.JObject { ["street"] = sectionFieldPart.ToString() }
                });
                AddMenuItemType<SectionDateFieldPart>("Date", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "date",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPart.Title,
                    ["v"] = ""
                });
                AddMenuItemType<SectionMonthYearFieldPart>("Month/Year", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "monthYear",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPart.Title,
                    ["v"] = ""
                });
                // This entry and Password both put "concealed" under "k"; in the JSON, only the
                // "TOTP_" prefix on "n" tells the one-time password apart.
                AddMenuItemType<SectionTotpFieldPart>("One-Time Password", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "concealed",
                    ["n"] = "TOTP_" + Uuid.CreateShort(),
                    ["t"] = sectionFieldPart.Title,
                    ["v"] = sectionFieldPart.ToString()
                });
                AddMenuItemType<SectionPasswordFieldPart>("Password", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "concealed",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPart.Title,
                    ["v"] = sectionFieldPart.ToString()
                });
                AddMenuItemType<SectionPhoneFieldPart>("Phone", () => new Newtonsoft.Json.Linq.JObject
                {
                    ["k"] = "phone",
                    ["n"] = Uuid.CreateShort(),
                    ["t"] = sectionFieldPart.Title,
                    ["v"] = sectionFieldPart.ToString()
                });
                if (contextMenu.Items.Count > 0)
                {
                    contextMenu.IsOpen = true;
                }

                void AddMenuItemType<T>(string title, Func<Newtonsoft.Json.Linq.JObject> createJson)
                {
                    var item = new MenuItem { Header = title, IsEnabled = true, IsChecked = sectionFieldPart.GetType() == typeof(T) };
                    item.Click += (_, __) =>
                    {
                        // When ChangeType returns null, no focus handling is scheduled.
                        var newPart = sectionFieldPart.ChangeType(createJson.Invoke());
                        if (newPart != null)
                        {
                            // Queued at Background priority so it runs after pending layout work,
                            // by which time the items control can have generated a container for
                            // the new part.
                            ItemParts.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (ItemParts.ItemContainerGenerator.ContainerFromItem(newPart) is UIElement container)
                                {
                                    if (container.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)))
                                    {
                                        // After focus enters the row's first element, it steps
                                        // forward at most twice more and stops early if nothing is
                                        // focused or a move fails. Example: in a row with three
                                        // focusable elements, focus ends on the third.
                                        for (int i = 0; i < 2 && Keyboard.FocusedElement is UIElement focused && focused.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); ++i)
                                        {
                                        }
                                    }
                                }
                            }), System.Windows.Threading.DispatcherPriority.Background);
                        }
                    };
                    contextMenu.Items.Add(item);
                }
            }
        }

        // force edit box to refresh when the control loses focus
        private void MonthYearTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // RefreshFromJson reloads the part from its JSON, so the box shows the value as stored
            // and not the raw text typed into it.
            if (((FrameworkElement)sender).DataContext is SectionMonthYearFieldPart part)
            {
                part.RefreshFromJson();
            }
        }

        // force edit box to refresh when the control loses focus
        private void TagsTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Same refresh-on-leave rule as the month/year box, applied to the tags part.
            if (((FrameworkElement)sender).DataContext is TagsPart part)
            {
                part.RefreshFromJson();
            }
        }

        /// <summary>
        /// Requires the template to be applied and to contain PART_TextBox, since the result is
        /// used without a null check. The Tag receives the current culture's short date pattern in
        /// lower case; under en-US "M/d/yyyy" becomes "m/d/yyyy".
        /// </summary>
        private void DatePicker_Loaded(object sender, RoutedEventArgs e)
        {
            var picker = (DatePicker)sender;
            var textbox = (TextBox)picker.Template.FindName("PART_TextBox", picker);
            textbox.Style = EditorTextBoxStyle;
            textbox.Tag = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.ToLowerInvariant();
        }

        /// <summary>
        /// Styles the combo box's editable text part like the date picker's, then runs the same
        /// focus-on-load check as the other value controls, so a combo box can also take initial
        /// focus.
        /// </summary>
        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            var combobox = (ComboBox)sender;
            var textbox = (TextBox)combobox.Template.FindName("PART_EditableTextBox", combobox);
            textbox.Style = EditorTextBoxStyle;
            Value_Loaded(sender, e);
        }

        /// <summary>
        /// The Loaded handler is attached at initialization and detaches itself on its first run,
        /// so later reloads of the same header box don't move focus again.
        /// </summary>
        private void HeaderTextBox_Initialized(object sender, EventArgs e)
        {
            ((TextBox)sender).Loaded += HeaderTextBox_Loaded;
        }

        private void HeaderTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaching first makes this a one-shot handler; the caret then goes to the end of the
            // text before the box takes focus.
            var textBox = (TextBox)sender;
            textBox.Loaded -= HeaderTextBox_Loaded;
            textBox.Select(textBox.Text.Length, 0);
            textBox.Focus();
        }

        /// <summary>
        /// Opens a file dialog at the desktop that accepts all files. Cancelling or closing it
        /// returns without marking the event handled and without uploading; only a confirmed choice
        /// is passed to UploadFileAsync.
        /// </summary>
        private async void DocumentUpload_ClickAsync(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is DocumentPart documentPart)
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "All files|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                var result = dialog.ShowDialog();
                if (result != true)
                    return;

                e.Handled = true;

                await documentPart.UploadFileAsync(dialog.FileName);
            }
        }

        private async void DocumentGrid_DropAsync(object sender, DragEventArgs e)
        {
            // Acts only on a file drop whose target's data item is a DocumentPart.
            if (((FrameworkElement)sender).DataContext is DocumentPart documentPart && e.Data.GetData(DataFormats.FileDrop) is string[] files && files?.Length != 0)
            {
                e.Handled = true;
                // Only the first path of a multi-file drop is uploaded.
                await documentPart.UploadFileAsync(files[0]);
            }
        }

        /// <summary>
        /// Ctrl+Up and Ctrl+Down move focus to the nearest text box, password box, combo box or
        /// date picker in that direction. Alt+Up and Alt+Down arrive as Key.System with the real
        /// key in SystemKey. They call MoveUp or MoveDown on an IMoveable data item, passing the
        /// FocusOnLoad target that matches the sender's column, which PerformFocusOnLoad later
        /// consumes.
        /// </summary>
        private void EnterToMoveUpDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    // Modifiers are compared for equality, so Ctrl+Shift+Up falls through
                    // unhandled.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        Move(FocusNavigationDirection.Up);
                    }
                    break;
                case Key.Down:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        Move(FocusNavigationDirection.Down);
                    }
                    break;
                case Key.System:
                    switch (e.SystemKey)
                    {
                        case Key.Up:
                            {
                                // The Alt arrow key is marked handled even when the data item is
                                // not IMoveable.
                                e.Handled = true;
                                var element = sender as FrameworkElement;
                                if (element?.DataContext is IMoveable data)
                                {
                                    data.MoveUp(Grid.GetColumn((UIElement)element) == 1 ? FocusOnLoad.Name : FocusOnLoad.Value);
                                }
                            }
                            break;
                        case Key.Down:
                            {
                                e.Handled = true;
                                var element = sender as FrameworkElement;
                                if (element?.DataContext is IMoveable data)
                                {
                                    data.MoveDown(Grid.GetColumn((UIElement)element) == 1 ? FocusOnLoad.Name : FocusOnLoad.Value);
                                }
                            }
                            break;
                    }
                    break;
            }

            // Walks PredictFocus step by step from the sender, skipping elements of other types
            // and predicting onward from each. The loop ends when prediction returns null or a
            // non-UIElement, and e then stays unhandled so the key reaches default handling.
            void Move(FocusNavigationDirection direction)
            {
                var element = (UIElement)sender;
                while (element != null)
                {
                    element = element.PredictFocus(direction) as UIElement;
                    if (element is TextBox)
                    {
                        ((TextBox)element).Focus();
                        e.Handled = true;
                        break;
                    }
                    if (element is PasswordBox)
                    {
                        ((PasswordBox)element).Focus();
                        e.Handled = true;
                        break;
                    }
                    if (element is ComboBox)
                    {
                        ((ComboBox)element).Focus();
                        e.Handled = true;
                        break;
                    }
                    if (element is DatePicker)
                    {
                        ((DatePicker)element).Focus();
                        e.Handled = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Selecting the whole text on focus lets typing replace the entire value.
        /// </summary>
        private void EditorTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox t)
            {
                t.SelectAll();
            }
        }

        /// <summary>
        /// Ctrl+C, Ctrl+R and Ctrl+L go to the matching App.Current handlers with the event's
        /// OriginalSource as sender, so those handlers see the element that raised the key, not
        /// this control. Other modifier combinations are ignored.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.C:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        App.Current.CopyButton_Click(e.OriginalSource, e);
                    }
                    break;
                case Key.R:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        App.Current.RevealButton_Click(e.OriginalSource, e);
                    }
                    break;
                case Key.L:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        App.Current.LargeTypeButton_Click(e.OriginalSource, e);
                    }
                    break;
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null context, or one that is not an ItemEditModel, leaves the UI as it is;
            // otherwise BuildUi(false) rebuilds it.
            if (DataContext is ItemEditModel edit)
            {
                edit.BuildUi(false);
            }
        }

        /// <summary>
        /// Assigns ItemsSource on every Loaded, replacing any source set before.
        /// </summary>
        private void AutoSubmitComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox c)
            {
                c.ItemsSource = AutoSubmitValue.Values;
            }
        }
    }
}
