/*
 * Fills a WPF context menu for one or more items in the item list, adding groups in order:
 * copyable field values of a single item, favorites, edit and tags, duplicate and share, export,
 * trash and restore, and select all. BuildAsync is the entry point. It decrypts the clicked item
 * through FindValuesAsync, which fills the HotValues and ColdValues lists and the SignInInfo tuple
 * held on the instance. BuildCopyValuesAsync and AddSignInMenuItem then read that state, so the
 * lookup has to run first for them to see this item's data. Each menu action is a closure over the
 * shared workspace screen or a callback the caller passed in, so nothing changes until an entry is
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The lookup results live in instance fields, so two overlapping BuildAsync calls on one
    /// instance would write into the same lists.
    /// </summary>
    internal sealed class ItemMenuBuilder
    {
        /// <summary>
        /// Clears the menu and rebuilds it from scratch on every call. A null item yields only
        /// Select all, and only when selectAllAction is given. A null optional callback drops the
        /// entries it would back: a null moveToTrashAction removes both trash entries, and a null
        /// duplicate removes Duplicate and the sign-in lookup. trashableItemCount and
        /// restoreableItemCount gate the share and trash groups, so passing 0 for both hides both
        /// groups.
        /// </summary>
        public async Task BuildAsync(ScreenItem item, ContextMenu contextMenu, Action selectAllAction, IEnumerable<long> sourceVaultIds, Func<ScreenVault, bool, Task> copyToVaultAction, Action<bool> moveToTrashAction, int trashableItemCount, int restoreableItemCount, IEnumerable<ScreenItem> editableItems, IEnumerable<ScreenItem> selectedItems, Action duplicate = null)
        {
            contextMenu.Items.Clear();

            if (item != null)
            {
                // Field values are offered only for a single selection, and a null selectedItems
                // counts as single. With three items selected, the Copy entries are skipped.
                if (selectedItems == null || selectedItems.Count() == 1)
                {
                    await BuildCopyValuesAsync(item, contextMenu);
                }

                if (duplicate != null)
                {
                    // Runs after BuildCopyValuesAsync so that SignInInfo already holds the
                    // username, password and secret key found for this item.
                    AddSignInMenuItem(item, contextMenu);
                }

                if (editableItems != null)
                {
                    var toFavorite = new List<ScreenItem>();
                    var toUnfavorite = new List<ScreenItem>();
                    // Trashed items get no favorite entries and the rest are split by their
                    // current state. A mixed selection therefore shows both Add and Remove, and
                    // each acts only on its own half.
                    foreach (var editableItem in editableItems)
                    {
                        if (editableItem.IsTrashed)
                        {
                            continue;
                        }
                        if (editableItem.IsFavorite)
                        {
                            toUnfavorite.Add(editableItem);
                        }
                        else
                        {
                            toFavorite.Add(editableItem);
                        }
                    }
                    if (toFavorite.Count > 0 || toUnfavorite.Count > 0)
                    {
                        AddSeparator();
                        if (toFavorite.Count > 0)
                        {
                            var markFavoriteMenuItem = new MenuItem { Header = "Add to Favorites", IsEnabled = true };
                            // The lambda captures the list, so the click applies to the items
                            // gathered when the menu was built, not to a later selection.
                            markFavoriteMenuItem.Click += (_, __) => App.Current.Workspace.Screen.SetFavorite(true, toFavorite);
                            contextMenu.Items.Add(markFavoriteMenuItem);
                        }
                        if (toUnfavorite.Count > 0)
                        {
                            var markUnfavoriteMenuItem = new MenuItem { Header = "Remove from Favorites", IsEnabled = true };
                            markUnfavoriteMenuItem.Click += (_, __) => App.Current.Workspace.Screen.SetFavorite(false, toUnfavorite);
                            contextMenu.Items.Add(markUnfavoriteMenuItem);
                        }
                    }

                    // Edit needs exactly one editable item, so with two editable items it is
                    // hidden.
                    if (copyToVaultAction != null && editableItems.Count() == 1)
                    {
                        var itemToEdit = editableItems.First();
                        var editMenuItem = new MenuItem { Header = "Edit", IsEnabled = true };
                        editMenuItem.Click += (_, __) =>
                        {
                            var maxiContext = new MaxiContext(noEditMode: false, addItemCategoryUuid: null, addItemVaultId: null, itemToEdit: itemToEdit, initialDisplayMode: ItemDisplayModes.Edit);
                            The.AppHost.OpenMaxi(maxiContext);
                        };
                        contextMenu.Items.Add(editMenuItem);
                    }

                    // Tags are offered where the item list is the main window's.
                    if (copyToVaultAction != null && editableItems.Any())
                    {
                        // CreateTagsMenu also receives the context menu so that pressing Enter in
                        // its new-tag box can close it.
                        contextMenu.Items.Add(CreateTagsMenu(editableItems, contextMenu));
                    }
                }

                var addedCopyCommands = false;
                // The share group needs a copy callback, known source vaults and at least one
                // trashable item. addedCopyCommands records that this group's separator was
                // placed, even when Share itself ends up empty.
                if (copyToVaultAction != null && sourceVaultIds != null && trashableItemCount > 0)
                {
                    AddSeparator();

                    if (duplicate != null)
                    {
                        var duplicateMenuItem = new MenuItem { Header = "Duplicate", IsEnabled = true };
                        duplicateMenuItem.Click += (_, __) => duplicate();
                        contextMenu.Items.Add(duplicateMenuItem);
                    }

                    var shareMenuItem = new MenuItem { Header = "Share", IsEnabled = true };
                    // item != null is passed as anySelection. The callback receives the message
                    // explaining why no vault could be offered, or null when vaults were listed.
                    BuildCopyItemSubMenu(shareMenuItem.Items, sourceVaultIds, item != null, copyToVaultAction, selectedItems, message =>
                    {
                        if (!string.IsNullOrEmpty(message))
                        {
                            var toolTip = new ToolTip {Content = message, PlacementTarget = shareMenuItem, Placement = PlacementMode.Bottom};
                            ToolTipService.SetInitialShowDelay(shareMenuItem, 500);
                        }
                    });
                    // Share is added only when its submenu got at least one entry, so a
                    // message-only result leaves it out.
                    if (shareMenuItem.Items.Count > 0)
                    {
                        contextMenu.Items.Add(shareMenuItem);
                    }
                    addedCopyCommands = true;
                }

                // Export appears if any selected item's vault permits export, and the click then
                // passes the whole selection to Export.
                if (selectedItems != null && selectedItems.Any(x => x.Vault.Permissions.CanExport))
                {
                    // When the share group ran, its separator already opens this section.
                    if (!addedCopyCommands)
                    {
                        AddSeparator();
                    }

                    var exportMenuItem = new MenuItem { Header = "Export...", IsEnabled = true };
                    exportMenuItem.Click += (_, __) =>
                    {
                        // The dialog starts on the desktop, and AddExtension with DefaultExt lets
                        // a file name typed without an extension receive one.
                        var saveFileDialog = new SaveFileDialog
                        {
                            AddExtension = true,
                            DefaultExt = ".csv",
                            Filter = "Text files|*.txt|Comma-separated values|*.csv|All files|*.*",
                            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                        };
                        // ShowDialog returns a nullable bool, so only a confirmed dialog (true)
                        // exports, while cancel or close does nothing.
                        if (saveFileDialog.ShowDialog() == true)
                        {
                            App.Current.Workspace.Screen.Export(selectedItems, saveFileDialog.FileName);
                        }
                    };
                    contextMenu.Items.Add(exportMenuItem);
                }

                // Trash and restore can both show for a mixed selection. The callback gets true to
                // trash and false to restore.
                if (moveToTrashAction != null && (trashableItemCount > 0 || restoreableItemCount > 0))
                {
                    AddSeparator();

                    if (trashableItemCount > 0)
                    {
                        // InputGestureText only displays Ctrl+Del beside the entry and binds no
                        // key.
                        var moveToTrashMenuItem = new MenuItem { Header = "Move to Trash", InputGestureText = "Ctrl+Del", IsEnabled = true };
                        moveToTrashMenuItem.Click += (_, __) => moveToTrashAction(true);
                        contextMenu.Items.Add(moveToTrashMenuItem);
                    }

                    if (restoreableItemCount > 0)
                    {
                        var moveToTrashMenuItem = new MenuItem { Header = "Restore from Trash", IsEnabled = true };
                        moveToTrashMenuItem.Click += (_, __) => moveToTrashAction(false);
                        contextMenu.Items.Add(moveToTrashMenuItem);
                    }
                }
            }

            // Select all is offered even when no item was clicked.
            if (selectAllAction != null)
            {
                AddSeparator();

                var selectAllMenuItem = new MenuItem
                {
                    Header = "Select all",
                    InputGestureText = "Ctrl+A",
                    IsEnabled = true
                };
                selectAllMenuItem.Click += (_, __) => selectAllAction();
                contextMenu.Items.Add(selectAllMenuItem);
            }

            // Adds a separator only when the menu already has entries and does not end in one.
            // Groups that add nothing therefore leave no leading or doubled separators.
            void AddSeparator()
            {
                if (contextMenu.Items.Count > 0 && !(contextMenu.Items[contextMenu.Items.Count - 1] is Separator))
                {
                    contextMenu.Items.Add(new Separator());
                }
            }
        }

        /// <summary>
        /// Top-level copy entries: username, password and one-time-password fields found by
        /// FindValuesAsync.
        /// </summary>
        private readonly List<ValueToCopy> HotValues = new List<ValueToCopy>();
        /// <summary>
        /// Section fields shown under the Copy or more submenu, with a title row inserted before
        /// each titled section's fields.
        /// </summary>
        private readonly List<ValueToCopy> ColdValues = new List<ValueToCopy>();
        /// <summary>
        /// Sign-in details gathered while reading the item's fields and read later by
        /// AddSignInMenuItem.
        /// </summary>
        private (string urlHost, string username, string secretKey, string password) SignInInfo;

        /// <summary>
        /// One copy entry. A null GetValue marks a section title row, which BuildCopyValuesAsync
        /// shows disabled.
        /// </summary>
        private struct ValueToCopy
        {
            public readonly ScreenItem Item;
            public readonly string Title;
            public readonly Func<string> GetValue;

            public ValueToCopy(ScreenItem item, string title, Func<string> getValue)
            {
                Item = item;
                Title = title;
                GetValue = getValue;
            }
        }

        /// <summary>
        /// Lists each account with its vaults outside sourceVaultIds as Copy or Move targets, or
        /// reports through postBuildAction why none can be listed. The checks run in order: no
        /// source vaults, no importable vault in any account, then any selected item whose vault
        /// forbids sending, and each yields its own message. A null copyToVaultAction returns
        /// before the callback runs, so no message is reported.
        /// </summary>
        public void BuildCopyItemSubMenu(ItemCollection items, IEnumerable<long> sourceVaultIds, bool anySelection, Func<ScreenVault, bool, Task> copyToVaultAction, IEnumerable<ScreenItem> selectedItems, Action<string> postBuildAction)
        {
            if (copyToVaultAction == null)
            {
                return;
            }
            // Milliseconds before the tooltip on a disabled vault appears.
            const int showHintDelaysAfter = 200;
            string message = null;
            if (sourceVaultIds.Any())
            {
                // Checks every vault of every account, source vaults included, for import
                // permission. If none has it, no target list is built at all.
                if (App.Current.Workspace.Screen.Accounts.SelectMany(a => a.Vaults, (a, v) => new { account = a, vault = v }).Where(a => a.vault.Permissions.CanImport).Select(a => a.vault).Any() == false)
                {
                    message = "You do not have permission to edit any vaults";
                }
                else
                {
                    if (selectedItems.All(x => x.Vault.Permissions.CanSendItem))
                    {
                        // index tracks the account's position so that a separator follows only
                        // accounts that are not last in the list.
                        var index = -1;
                        foreach (var account in App.Current.Workspace.Screen.Accounts)
                        {
                            index++;
                            // Disabled header naming the account; it is removed again below if
                            // none of its vaults qualify.
                            var accountItem = new MenuItem { Header = account.Title, Icon = new AccountImage16View { DataContext = account.AccountImage }, IsEnabled = false };
                            var count = 0;
                            items.Add(accountItem);
                            // Source vaults are excluded. With accounts A (vaults 1, 2) and B
                            // (vault 3) and sources {1}, the entries read A, vault 2, separator,
                            // B, vault 3.
                            foreach (var vault in account.Vaults.Where(vault => !sourceVaultIds.Contains(vault.VaultId)))
                            {
                                // The leading spaces indent the vault under its account header,
                                // and Tag keeps the vault object on the entry.
                                var item = new MenuItem {IsEnabled = vault.Permissions.CanImport, Header = "  " + vault.Title, Tag = vault, Icon = new VaultImage16View { DataContext = vault.VaultImage } };
                                if (!vault.Permissions.CanImport)
                                {
                                    var toolTip = new ToolTip
                                    {
                                        Content = "You do not have permission to edit this vault",
                                        PlacementTarget = item,
                                        Placement = PlacementMode.Bottom
                                    };
                                    item.ToolTip = toolTip;
                                    ToolTipService.SetInitialShowDelay(item, showHintDelaysAfter);

                                    // Screen readers get the vault title with its account plus the
                                    // reason the entry is disabled.
                                    AutomationProperties.SetName(item, $"{vault.TitleWithAccount}. {toolTip.Content}");
                                }
                                else 
                                {
                                    var copyMenuItem = new MenuItem {Header = "Copy", IsEnabled = true};
                                    // Both entries call the same callback; the bool is false for
                                    // Copy and true for Move.
                                    copyMenuItem.Click += async (_, __) => await copyToVaultAction(vault, false);
                                    item.Items.Add(copyMenuItem);
                                    var moveMenuItem = new MenuItem { Header = "Move", IsEnabled = true };
                                    moveMenuItem.Click += async (_, __) => await copyToVaultAction(vault, true);
                                    item.Items.Add(moveMenuItem);

                                    AutomationProperties.SetName(item, vault.TitleWithAccount);
                                }

                                items.Add(item);
                                count++;
                            }

                            // An account with no target vaults leaves nothing behind, not even its
                            // header.
                            if (count == 0)
                            {
                                items.Remove(accountItem);
                            }
                            else
                            {
                                if (index < App.Current.Workspace.Screen.Accounts.Count - 1)
                                {
                                    items.Add(new Separator());
                                }
                            }
                        }

                        // items stays empty when no account kept any vault.
                        if (items.Count == 0)
                        {
                            message = "There are no other vaults to share items to";
                        }
                    }
                    else
                    {
                        message = "You do not have permission to copy or move this item";
                    }
                }
            }
            else
            {
                // With no source vault ids, the text depends on whether anything is selected.
                message = anySelection ? "None of selected items can be copied" : "Please select some items first";
            }

            // Invoked once, with null when targets were listed or with the reason otherwise.
            postBuildAction?.Invoke(message);
        }
    
        /// <summary>
        /// Builds the Tags submenu from every tag on the items currently in the main item list,
        /// counting how many editable items carry each tag, then appends a text box for a new tag.
        /// A tag carried by all editable items is removed on click. A tag carried by some gets Add
        /// and Remove subentries and a count. A tag carried by none is added on click.
        /// </summary>
        private MenuItem CreateTagsMenu(IEnumerable<ScreenItem> editableItems, ContextMenu contextMenu)
        {
            var tagsMenu = new MenuItem {Header = "Tags", IsTextSearchEnabled = true};

            // Tags come from all displayed items, so tags used only by unselected items still
            // appear and can be added to the selection.
            var allItems = App.Current.Workspace.Screen.Maxi.ItemList.DisplayList.OfType<ScreenItem>();
            var selectedItems = new HashSet<ScreenItem>(editableItems);
            var tagCounts = new Dictionary<string, int>();
            // Denominator for the n/m counts shown beside partly applied tags.
            int itemCount = editableItems.Count();
            foreach (var item in allItems)
            {
                // Only editable items raise a tag's count. Other displayed items just make the tag
                // known, with a count of 0.
                var weight = editableItems.Contains(item) ? 1 : 0;
                // Distinct keeps a tag repeated on one item from counting twice, which would let a
                // count exceed itemCount.
                foreach (var tag in item.Tags.Distinct())
                {
                    int count;
                    if (tagCounts.TryGetValue(tag, out count))
                    {
                        tagCounts[tag] = count + weight;
                    }
                    else
                    {
                        tagCounts[tag] = weight;
                    }
                }
            }

            var fontFamily = new FontFamily("Segoe UI Symbol");
            // Tags are listed in order of their text.
            foreach (var entry in tagCounts.OrderBy(entry => entry.Key))
            {
                var tagMenuItem = new MenuItem {Header = entry.Key};
                if (entry.Value > 0)
                {
                    tagMenuItem.Icon = new TextBlock {FontFamily = fontFamily, Text="✓"};
                    // With three editable items, a tag on all three shows a check and is removed
                    // on click. A tag on two shows a check, "2/3" and an Add/Remove submenu. A tag
                    // on none is added on click.
                    if (entry.Value == itemCount)
                    {
                        tagMenuItem.Click += (_, __) => RemoveTag(editableItems, entry.Key);
                    }
                    else
                    {
                        // n0 formats with group separators and no decimals, e.g. 1,200/1,500 in an
                        // English culture.
                        tagMenuItem.InputGestureText = $"{entry.Value:n0}/{itemCount:n0}";
                        var addTagMenuItem = new MenuItem { Header = "Add" };
                        addTagMenuItem.Click += (_, __) => AddTag(editableItems, entry.Key);
                        tagMenuItem.Items.Add(addTagMenuItem);

                        var removeTagMenuItem = new MenuItem { Header = "Remove" };
                        removeTagMenuItem.Click += (_, __) => RemoveTag(editableItems, entry.Key);
                        tagMenuItem.Items.Add(removeTagMenuItem);
                    }
                }
                else
                {
                    tagMenuItem.Click += (_, __) => AddTag(editableItems, entry.Key);
                }
                tagsMenu.Items.Add(tagMenuItem);
            }

            tagsMenu.Items.Add(new Separator());
            // StaysOpenOnClick keeps the menu open, so clicking the entry moves focus into the box
            // instead of closing the menu.
            var newTagMenuItem = new MenuItem { StaysOpenOnClick = true};
            var newTagTextBox = new TextBox
            {
                Style = (Style)App.Current.FindResource("TextBoxWithTagPlaceholderStyle"),
                Tag = "new tag...",
                Padding = new Thickness(8, 4, 8, 4),
                MinWidth = 140
            };
            // PreviewKeyDown sees Enter and the arrow keys before the text box handles them, so
            // keyboard navigation can leave the box.
            newTagTextBox.PreviewKeyDown += (sender, e) =>
            {
                if (sender is TextBox textBox)
                {
                    switch (e.Key)
                    {
                        case Key.Enter:
                            // Blank or whitespace-only text is ignored. Otherwise the tag is added
                            // to every editable item and the whole context menu closes.
                            if (string.IsNullOrWhiteSpace(textBox.Text) == false)
                            {
                                AddTag(editableItems, textBox.Text);
                                contextMenu.IsOpen = false;
                            }
                            break;

                        case Key.Up:
                            // The entry just above the box is the separator added before it. The
                            // search starts one row above that and walks up to the nearest
                            // MenuItem, which is the last tag.
                            var index = tagsMenu.Items.IndexOf(newTagMenuItem) - 1 ;
                            for (var i = index-1; i >= 0; i--)
                            {
                                if (tagsMenu.Items[i] is MenuItem item)
                                {
                                    e.Handled = true;
                                    item.Focus();
                                    break;
                                }
                            }
                            break;

                        case Key.Down:
                            // Down wraps to the first MenuItem in the submenu: the first tag, or
                            // the new-tag entry itself when there are no tags.
                            for (var i = 0; i < tagsMenu.Items.Count; i++)
                            {
                                if (tagsMenu.Items[i] is MenuItem item)
                                {
                                    e.Handled = true;
                                    item.Focus();
                                    break;
                                }
                            }
                            break;
                    }
                }
            };
            
            newTagMenuItem.Header = newTagTextBox;
            newTagMenuItem.Click += (_, __) => newTagTextBox.Focus();
            // When keyboard navigation focuses the entry, focus is passed on to the text box so
            // typing goes straight into it.
            newTagMenuItem.GotKeyboardFocus += (sender, e) =>
            {
                e.Handled = true;
                newTagTextBox.Focus();
            };
            tagsMenu.Items.Add(newTagMenuItem);

            return tagsMenu;
        }

        /// <summary>
        /// AddTag and RemoveTag differ only in the flag passed to UpdateTag.
        /// </summary>
        private void AddTag(IEnumerable<ScreenItem> items, string tag)
        {
            App.Current.Workspace.Screen.UpdateTag(items, tag, true);
        }

        private void RemoveTag(IEnumerable<ScreenItem> items, string tag)
        {
            App.Current.Workspace.Screen.UpdateTag(items, tag, add: false);
        }

        /// <summary>
        /// Puts the single item's values in the menu. Hot values become top-level entries under a
        /// disabled Copy label. Cold values go in one submenu, named more, or Copy when there are
        /// no hot values.
        /// </summary>
        private async Task BuildCopyValuesAsync(ScreenItem item, ContextMenu contextMenu)
        {
            if (item == null)
            {
                return;
            }

            // Fills HotValues, ColdValues and SignInInfo for this item, and the loops below read
            // those lists.
            await FindValuesAsync(item.ItemId, item);
            if (HotValues.Any())
            {
                contextMenu.Items.Add(new MenuItem { Header = "Copy", IsEnabled = false });
            }

            foreach (var value in HotValues)
            {
                contextMenu.Items.Add(value.Title, () =>
                {
                    value.Item.RegisterUsage();
                    The.AppHost.CopyToClipboard(value.GetValue());
                    // A top-level copy made from a menu hosted in the MiniWindow also hides that
                    // window.
                    if (Window.GetWindow(contextMenu) is MiniWindow window)
                    {
                        window.Hide();
                    }
                });
            }
            if (ColdValues.Any())
            {
                var copyValuesMenuItem = new MenuItem { Header = HotValues.Any() ? "more" : "Copy", IsEnabled = true };
                contextMenu.Items.Add(copyValuesMenuItem);
                for (var i = 0; i < ColdValues.Count; i++)
                {
                    var value = ColdValues[i];
                    if (value.GetValue == null)
                    {
                        // A separator goes before each section title, except a title in the first
                        // row.
                        if (i > 0)
                        {
                            copyValuesMenuItem.Items.Add(new Separator());
                        }
                        copyValuesMenuItem.Items.Add(new MenuItem { Header = value.Title, IsEnabled = false });
                    }
                    else
                    {
                        // Submenu copies do not hide the window, unlike the top-level entries.
                        copyValuesMenuItem.Add(value.Title, () =>
                        {
                            value.Item.RegisterUsage();
                            The.AppHost.CopyToClipboard(value.GetValue());
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts the item and sorts its values. The username, and the password when the vault
        /// allows revealing, go to HotValues. Each section's fields go to ColdValues, except
        /// one-time-password fields, which go to HotValues. Without read permission, or when
        /// decryption fails, it returns with ColdValues empty and the other state unchanged.
        /// </summary>
        private async Task FindValuesAsync(long id, ScreenItem item)
        {
            ColdValues.Clear();

            if (!item.Vault.Permissions.CanRead)
            {
                return;
            }

            var decryptedItem = await item.Vault.DecryptItemAsync(id);
            if (!decryptedItem.IsSuccessfull)
            {
                return;
            }

            // For each value, the first field whose designation matches supplies it.
            var fields = Json.GetArray<JObject>(decryptedItem.DetailsJson, "fields");
            var userNameValue = Json.GetString(fields.FirstOrDefault(x => Json.GetString(x, "designation") == "username"), "value");
            // Only non-empty values become entries and are recorded for sign-in.
            if (AddHotValue(item, "username", userNameValue)) 
            {
                SignInInfo.username = userNameValue;
            }

            if (item.Vault.Permissions.CanRevealPassword)
            {
                var passwordValue = Json.GetString(fields.FirstOrDefault(x => Json.GetString(x, "designation") == "password"), "value");
                var gotPassword = AddHotValue(item, "password", passwordValue);
                if (gotPassword)
                {
                    SignInInfo.password = passwordValue;
                }
                // For this category, a missing password field falls back to a top-level password
                // property in the details. That fallback value is not recorded in SignInInfo.
                var isPasswordItem = item.Category?.CategoryUuid == "005";
                if (!gotPassword && isPasswordItem)
                {
                    AddHotValue(item, "password", Json.GetString(decryptedItem.DetailsJson, "password"));
                }
            }
            foreach (var section in Json.GetArray<JObject>(decryptedItem.DetailsJson, "sections"))
            {
                // Remembers where this section's cold values begin so its title can be inserted in
                // front of them.
                var sectionStartedAt = ColdValues.Count;
                // Parts are built with the vault's reveal permission and the item's category.
                var partFactory = new PartFactory(item.Vault.Permissions.CanRevealPassword, item.Category);
                var sectionPart = new SectionPart(partFactory, new System.Collections.ObjectModel.ObservableCollection<Part>(), new JObject(), new JObject());
                foreach (var field in Json.GetArray<JObject>(section, "fields").Where(x => x != null))
                {
                    var part = partFactory.Create(field, sectionPart);
                    // One-time-password fields become top-level entries; everything else lands in
                    // the section's block of the submenu.
                    if (part is SectionTotpFieldPart)
                    {
                        AddValue(item, part, HotValues);
                    }
                    else
                    {
                        AddValue(item, part, ColdValues);

                        // Only the first field whose revealable password or text parses as a
                        // secret key is recorded. After that these checks are skipped, and both
                        // continue and break move on to the next field.
                        if (SignInInfo.secretKey == null) 
                        {
                            switch (part as SectionFieldPart)
                            {
                                case null:
                                    continue;
                                case IPassword iPassword when iPassword.CanReveal && SecretKey.TryParse(iPassword.Password) != null:
                                    SignInInfo.secretKey = iPassword.Password;
                                    continue;
                                case SectionTextFieldPart sectionTextFieldPart when SecretKey.TryParse(sectionTextFieldPart.Text) != null:
                                    SignInInfo.secretKey = sectionTextFieldPart.Text;
                                    break;
                            }
                        }
                    }
                }
                // With 2 cold values before and 3 added by this section, the title goes in at
                // index 2, just above the 3. A section that adds no values, or has no title, adds
                // no title row.
                if (ColdValues.Count != sectionStartedAt)
                {
                    var title = Json.GetString(section, "title");
                    if (!string.IsNullOrEmpty(title))
                    {
                        ColdValues.Insert(sectionStartedAt, new ValueToCopy(item, title, null));
                    }
                }
            }
        }

        /// <summary>
        /// Adds the part's clipboard value only when the part exposes one and it is non-empty. The
        /// string is read now, and the closure returns that string.
        /// </summary>
        private void AddValue(ScreenItem item, SectionFieldPart part, List<ValueToCopy> list)
        {
            if (part is IHaveValueForClipboard iHaveValueForClipboard)
            {
                var value = iHaveValueForClipboard.ValueForClipboard;
                if (!string.IsNullOrEmpty(value))
                {
                    list.Add(new ValueToCopy(item, part.Title, () => value));
                }
            }
        }

        /// <summary>
        /// Returns whether an entry was added, so callers record only values that exist.
        /// </summary>
        private bool AddHotValue(ScreenItem item, string title, string value)
        {
            if (!string.IsNullOrEmpty(value)) 
            {
                HotValues.Add(new ValueToCopy(item, title, () => value));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pairs a tag text with a three-state used flag.
        /// </summary>
        private sealed class MenuTag
        {
            public string Text { get; set; }
            public bool? IsUsed { get; set; }
        }

        /// <summary>
        /// Does nothing unless an account list exists, the item is in this category, and
        /// FindValuesAsync found a username, secret key and password. It then stores in urlHost the
        /// first item URL whose host matches no account's server host, or null when every URL's
        /// host belongs to a known account.
        /// </summary>
        void AddSignInMenuItem(ScreenItem item, ContextMenu parentMenu) 
        {
            var accounts = App.Current.Workspace.Screen.Accounts;
            if (accounts is null
             || item.Category.CategoryUuid != "001"
             || SignInInfo.username is null || SignInInfo.secretKey is null || SignInInfo.password is null) 
            {
                return;
            }

            // we are only interested if a urlHost not in accounts.
            SignInInfo.urlHost = item
                .Urls
                .Select(itemUrl => new { itemUrl, urlHost = UrlTools.GetHost(itemUrl.Url) })
                .Where(a => !accounts.Any(account => UrlTools.GetHost(account.Server) == a.urlHost))
                .Select(a => a.itemUrl.Url)
                .FirstOrDefault();
        }
    }
}
