/*
 * Turns an item's decrypted overview and details JSON into an ordered, observable list of display
 * parts. View and edit subclasses share this code, and the runtime type decides which parts
 * appear. BuildUi clears Parts and then appends header, credential, URL, document, section, note,
 * tag, web-form and history parts in a fixed sequence, so list order is display order. Several
 * builders write back into the JSON they read, adding a missing URL entry or an empty username
 * field. PasswordValue and OriginalPasswordValue record the last password part built. Static
 * lookups find the designated username or password by falling back through several JSON paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Threading.Tasks;


// Implements behavior like what to display
// based on a categoryUuid

namespace TalroNix.OnePassword
{
    abstract class ItemModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Type codes whose web-form fields BuildWebFormDetails keeps; a field with any other type
        /// is dropped, while the empty and null entries let fields with a blank or null type
        /// through.
        /// </summary>
        static string[] WebFormFieldTypesToDisplay = new string[] { "T", "P", "E", "U", "N", "C", "TEL", "R", "S", "A", "", null };

        ////////////////////////////////////////////////////////////////////
        #region Accessors
        public ScreenItem Item { get; }
        public JObject OverviewJson { get; }
        public JObject DetailsJson { get; }
        public bool AccountIsFrozen { get; }

        /// <summary>
        /// Rebuilt from scratch on each BuildUi call; grouped parts appear both here and in their
        /// GroupPart's own Parts list.
        /// </summary>
        public ObservableCollection<Part> Parts { get; } = new ObservableCollection<Part>();

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Set by BuildUserNameAndPasswordFields to the last password part it adds, so a designated
        /// web-form password field wins over the top-level PasswordPart; null when none is built.
        /// </summary>
        protected IPassword PasswordValue;
        /// <summary>
        /// Password of PasswordValue at build time; a rebuild that finds no password part leaves
        /// the earlier value in place.
        /// </summary>
        protected string OriginalPasswordValue;
        #endregion


        ////////////////////////////////////////////////////////////////////
        #region Construction
        protected ItemModel(ScreenItem item, ImDecryptedItem decryptedItem)
        {
            Item = item;
            // The JSON objects are held by reference, and several builders below add entries to
            // them.
            OverviewJson = decryptedItem.OverviewJson;
            DetailsJson = decryptedItem.DetailsJson;
            // Read once here, so a later change to the account's frozen state is not reflected in
            // this model.
            AccountIsFrozen = item.Vault.Account.IsFrozen;
        }

        public void BuildUi(bool skipEmptyItems)
        {
            // Clearing first makes BuildUi repeatable: each call rebuilds the whole list from the
            // current JSON.
            Parts.Clear();
            bool isSecureNote = Item.Category.CategoryUuid == "003";
            // BuildDocumentDownload adds nothing when this is null.
            var document = DocumentModel.TryCreate(DetailsJson["documentAttributes"] as JObject);
            BuildHeader();
            // Must run before BuildWebFormDetails, which filters and shows the field list returned
            // here.
            var fields = BuildUserNameAndPasswordFields();
            BuildUrls(skipEmptyItems);
            // View models get a download part for an existing document; every other model goes to
            // the upload builder, which adds a part only for category "006" edit models.
            if (this is ItemViewModel)
                BuildDocumentDownload(document);
            else
                BuildDocumentUpload();
            // A secure note shows its notes before the sections; other items show them after.
            if (isSecureNote)
                BuildSecureNotes(skipEmptyItems);
            BuildSectionsUi(skipEmptyItems);
            if (!isSecureNote)
                BuildSecureNotes(skipEmptyItems);
            BuildTags(skipEmptyItems);
            BuildWebFormDetails(fields);
            BuildPasswordHistory();
            // Scope and auto-submit parts are edit-only; scope covers four categories, auto-submit
            // only "001".
            if (this is ItemEditModel)
            {
                if (Item.Category.CategoryUuid == "001"
                    || Item.Category.CategoryUuid == "002"
                    || Item.Category.CategoryUuid == "004"
                    || Item.Category.CategoryUuid == "005")
                {
                    Parts.Add(new ScopePart(OverviewJson));
                }
                if (Item.Category.CategoryUuid == "001")
                {
                    Parts.Add(new AutoSubmitPart(OverviewJson));
                }
            }
            // An ItemId of 0 gets no updated or created date parts.
            if(Item.ItemId != 0) {
                Parts.Add(new DateUpdatedPart(Item));
                Parts.Add(new DateCreatedPart(Item));
            }
            // For admins set in the preferences to always display passwords, do just that.

            if (!The.Settings.ConcealPasswords)
            {
                // Only parts reporting CanReveal are revealed; the rest stay concealed.
                foreach (var part in Parts.OfType<IPassword>().Where(p => p.CanReveal))
                {
                    part.IsRevealed = true;
                }
            }

            // Usage is recorded only for view models, and only when at least one password part is
            // revealed after the step above.
            if(this is ItemViewModel && Parts.OfType<IPassword>().Any(x => x.IsRevealed)) {
                Item.RegisterUsage();
            }
        }

        #endregion


        ////////////////////////////////////////////////////////////////////
        #region Behaviors

        public string FindDesignatedUserName() => FindDesignatedUserName(DetailsJson);

        /// <summary>
        /// Tries designation, then id, then name equal to 'username', and returns the first match's
        /// value as text; e.g. with no designated field, a field whose id is 'username' beats one
        /// whose name is. Null for null details or no match.
        /// </summary>
        public static string FindDesignatedUserName(JObject detailsJson)
        {
            if (detailsJson == null) return null;

            var usernameJson = detailsJson.SelectTokens("fields[?(@.designation=='username')].value").FirstOrDefault()
                 ?? detailsJson.SelectTokens("fields[?(@.id=='username')].value").FirstOrDefault()
                 ?? detailsJson.SelectTokens("fields[?(@.name=='username')].value").FirstOrDefault()
            ;
            return usernameJson != null ? usernameJson.ToString() : null;
        }

        public string FindDesignatedPassword()
        {
            // The instance lookup honours the vault's reveal permission; the static overload below
            // does not check it.
            if (!CanRevealPassword) return null;

            return FindDesignatedPassword(DetailsJson);
        }

        public static string FindDesignatedPassword(JObject detailsJson)
        {
            if (detailsJson == null) return null;

            // Same order as the username lookup, plus a last resort: the first field of type 'P',
            // so an undesignated password field is still found.
            var passwordJson = detailsJson.SelectTokens("fields[?(@.designation=='password')].value").FirstOrDefault()
                 ?? detailsJson.SelectTokens("fields[?(@.id=='password')].value").FirstOrDefault()
                 ?? detailsJson.SelectTokens("fields[?(@.name=='password')].value").FirstOrDefault()
                 ?? detailsJson.SelectTokens("fields[?(@.type=='P')].value").FirstOrDefault()
            ;
            return passwordJson != null ? passwordJson.ToString() : null;
        }
        #endregion


        ////////////////////////////////////////////////////////////////////
        #region Implementation

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Evaluated on each access, so every builder reads the vault's current permission.
        /// </summary>
        bool CanRevealPassword => Item.Vault.Permissions.CanRevealPassword;

        void BuildHeader()
        {
            // Null for view models, so their header gets no custom icon upload model.
            var editItemModel = this as ItemEditModel;
            Parts.Add(new HeaderPart(OverviewJson, Item, editItemModel?.CustomIconUploadModel));
            var compilation = App.Current.Workspace.ActiveCompilation;
            // A ScreenVault compilation adds no account or vault part, AllVaults adds both, and
            // any other value adds only the vault.
            if(compilation is ScreenVault) {
            } else if(compilation is AllVaults) {
                Parts.Add(new AccountPart(Item.Vault.Account));
                Parts.Add(new VaultPart(Item.Vault));
            } else {
                Parts.Add(new VaultPart(Item.Vault));
            }

        }

        void BuildSectionsUi(bool skipEmtpyItems)
        {
            // One factory serves every section, so all field parts share the same permission and
            // category.
            var partFactory = new PartFactory(CanRevealPassword, Item.Category);

            if (DetailsJson["sections"] is JArray sections)
            {
                foreach (JObject sectionJson in sections.OfType<JObject>())
                {
                    var fields = sectionJson["fields"] as JArray;

                    // With skipping on, a section is dropped when it has no fields array or every
                    // field's v is blank; an object v counts as blank only when street, city,
                    // state, country and zip together are whitespace, so {city:'Paris'} keeps the
                    // section.
                    if (skipEmtpyItems && (fields == null || fields.OfType<JObject>().All(x =>
                    {
                        if (x["v"] is JObject valueChild)
                            return string.IsNullOrWhiteSpace((valueChild?.GetString("street")) + valueChild.GetString("city") + valueChild.GetString("state") + valueChild.GetString("country") + valueChild.GetString("zip"));
                        return string.IsNullOrWhiteSpace(x["v"]?.ToString());
                    })))
                        continue;

                    var section = new SectionPart(partFactory, Parts, DetailsJson, sectionJson);
                    var type = sectionJson.GetString("name");

                    // Deletable only when not skipping or titled, with a non-empty name other than
                    // 'linked items', and either category "003" or no field whose a.guarded is
                    // 'yes'.
                    if(!skipEmtpyItems || !string.IsNullOrWhiteSpace(sectionJson.GetString("title"))) {
                        if(!string.IsNullOrEmpty(type) && type != "linked items" && (Item.Category.CategoryUuid == "003" || !((JToken)sectionJson).SelectTokens("fields[?(@.a.guarded=='yes')]").Any())) {
                            section.CanDelete = true;
                        }
                    }

                    Parts.Add(section);

                    // Add the section's fields

                    if (fields != null)
                    {
                        foreach (JObject fieldJson in fields.OfType<JObject>())
                        {
                            // Blank fields are skipped one by one; here an object v is tested by
                            // its whole JSON text, not the address components checked above.
                            if (skipEmtpyItems && string.IsNullOrWhiteSpace(fieldJson["v"]?.ToString()))
                                continue;
                            var part = partFactory.Create(fieldJson, section);
                            // The factory can return null for a field; such fields get no part.
                            if (part != null)
                            {
                                Parts.Add(part);
                            }
                        }
                    }

                    // Sections named 'linked items' or 'conflicts' get no trailing field
                    // placeholder; every other section ends with one.
                    switch (type)
                    {
                        case "linked items":
                            break;
                        
                        case "conflicts":
                            break;

                        default:
                            Parts.Add(new SectionFieldPlaceholderPart(section, Parts));
                            break;
                    }
                }
            }

            // Only when not skipping, a section placeholder and its own field placeholder close
            // the list of sections.
            if (!skipEmtpyItems)
            {
                var placeholder = new SectionPlaceholderPart(partFactory, DetailsJson, Parts);
                Parts.Add(placeholder);

                // Add a field placeholder for the additional placholder section, just so people can add items augmenting a web form.
                Parts.Add(new SectionFieldPlaceholderPart(placeholder, Parts));
            }
        }

        void DeleteSection(JObject sectionToDelete)
        {
            // Removes the section from the live details JSON; JArray.Remove matches by reference,
            // so the object must come from this array.
            if (DetailsJson["sections"] is JArray sections)
            {
                sections.Remove(sectionToDelete);
            }
        }

        List<JObject> BuildUserNameAndPasswordFields()
        {
            // Reset so a rebuild without any password part does not keep the previous part.
            PasswordValue = null;
            var jsonFields = DetailsJson["fields"] as JArray;
            // A list copied from the fields array; a missing array yields an empty list.
            var fields = jsonFields?.OfType<JObject>()?.ToList() ?? new List<JObject>();
            var usernameFields = fields.Where(field => field.GetString("designation") == "username").ToList();

            var allowEditableFields = (Item.Category?.CategoryUuid == "001") || (Item.Category?.CategoryUuid == "005");
            // Edit models of categories "001" and "005" get an empty username field appended to
            // the live JSON when none is designated, but only if a fields array exists; the list
            // above was taken before this append, so the returned fields exclude it.
            if(allowEditableFields && this is ItemEditModel && jsonFields != null && usernameFields.Count == 0) {
                var newField = new JObject() { ["value"] = "", ["id"] = "username", ["name"] = "username", ["type"] = "T", ["designation"] = "username" };
                jsonFields.Add(newField);
                usernameFields.Add(newField);
            }
            foreach (var field in usernameFields)
            {
                // View models hide username fields with an empty value; edit models show them all.
                if (this is ItemViewModel && string.IsNullOrEmpty(field.GetString("value"))) continue;

                Parts.Add(new WebFormTextPart("username", field));
            }

            // A top-level password part is added when details carry a non-empty password, and
            // always for category "005" edit models.
            if(!string.IsNullOrEmpty(DetailsJson.GetString("password")) || ((Item.Category.CategoryUuid == "005") && (this is ItemEditModel))) {
                var value = new PasswordPart(DetailsJson, CanRevealPassword);
                Parts.Add(value);
                PasswordValue = value;
            }
            var passwordFields = fields.Where(field => field.GetString("designation") == "password").ToList();
            // Each designated password field becomes a part and overwrites PasswordValue, so with
            // two such fields the second is tracked.
            foreach(var field in passwordFields) {
                if(this is ItemViewModel && string.IsNullOrEmpty(field.GetString("value"))) continue;

                var value = new WebFormPasswordPart("password", field, CanRevealPassword);
                Parts.Add(value);
                PasswordValue = value;
            }
            if (PasswordValue != null)
            {
                OriginalPasswordValue = PasswordValue.Password;
            }

            // Returns every field, not only username and password ones; BuildWebFormDetails
            // filters them by type.
            return fields;
        }

        void BuildWebFormDetails(List<JObject> fields)
        {
            // Iterates backwards so RemoveAt never shifts an index not yet visited.
            for(int i = fields.Count - 1; i >= 0; --i)
            {
                string type = fields[i].GetString("type");
                if (!WebFormFieldTypesToDisplay.Contains(type)) // Skip the junky unknown hidden fields that pages sometimes include.
                {
                    fields.RemoveAt(i);
                }
            }

            // No group is added when no field survives the filter.
            if (fields.Count == 0)
                return;

            var section = new GroupPart("Web form details");
            Parts.Add(section);
            foreach (var fieldJson in fields)
            {
                // A field is a password when its type is 'P' or it is designated password; without
                // a name it is labelled 'password' or 'username'.
                bool isPassword = (fieldJson.GetString("type") == "P") || (fieldJson.GetString("designation") == "password");
                Part part;
                string name = fieldJson.GetString("name");
                if (isPassword)
                {
                    part = new WebFormPasswordPart(name ?? "password", fieldJson, CanRevealPassword);
                }
                else
                {
                    part = new WebFormTextPart(name ?? "username", fieldJson);
                }
                // Each part goes into the flat Parts list and into the group's own list.
                Parts.Add(part);
                section.Parts.Add(part);
            }

            // Hide the grouped parts 
            section.IsVisible = true;
            section.IsVisible = false;
        }

        void BuildPasswordHistory()
        {
            var history = DetailsJson["passwordHistory"] as JArray;
            // Missing or empty history adds no group.
            if (history == null || history.Count == 0)
                return;

            var section = new GroupPart("Previously used passwords");
            Parts.Add(section);
            // Entries sort newest first by time, a missing time counting as 0; e.g. times 300,
            // missing, 500 show as 500, 300, then the untimed entry.
            foreach (var(time, password) in history.OfType<JObject>().Select(entry => (entry, time: entry.GetLong("time") ?? 0L)).OrderByDescending(a => a.time).Select(a => (a.time, entry: a.entry.GetString("value"))))
            {
                var part = new PasswordHistoryPart(UnixSeconds.GeneralDateShortTime(time), password, CanRevealPassword);
                Parts.Add(part);
                section.Parts.Add(part);
            }

            // Hide the grouped parts 
            section.IsVisible = true;
            section.IsVisible = false;
        }

        void BuildUrls(bool skipEmptyItems)
        {
            if (OverviewJson == null)
                return;
            // Handle the issue of the network service sometimes mistakenly returning a value for the URL
            // AND having it missing from the array.

            var topUrlString = OverviewJson.GetString("url");
            var jsonUrls = OverviewJson["URLs"] as JArray;

            // A non-blank top-level url absent from URLs is appended as a 'website' entry,
            // creating the array if needed; because this writes into OverviewJson, a later rebuild
            // finds it and appends nothing.
            if (!string.IsNullOrWhiteSpace(topUrlString) && (jsonUrls == null || !jsonUrls.OfType<JObject>().Any(x => x.GetString("u") == topUrlString)))
            {
                if (jsonUrls == null)
                    OverviewJson["URLs"] = jsonUrls = new JArray();
                jsonUrls.Add(new JObject() { ["l"] = "website", ["u"] = topUrlString });
            }

            if (jsonUrls != null)
            {
                foreach(var urlJson in jsonUrls.OfType<JObject>())
                {
                    // Each URL part carries a query string naming the item and vault UUIDs.
                    Parts.Add(new UrlPart(Parts, urlJson, $"onepasswdfill={Item.ItemUuid}&onepasswdvault={Item.Vault.VaultUuid}"));
                }
            }

            if (!skipEmptyItems && (Item.Category.CategoryUuid == "001" || Item.Category.CategoryUuid == "005"))  // Add placeholder where people can manually enter a URL 
            { 
                Parts.Add(new UrlPlaceholderPart(Parts, OverviewJson));
            }

            // Now do this for AppIds
            if (OverviewJson["appIds"] is JArray jsonAppIds)
            {
                GroupPart section = null;
                foreach (var appIdJson in jsonAppIds.OfType<JObject>())
                {
                    // The group is created with the first app id, so an appIds array without
                    // objects adds no empty group.
                    if (section == null)
                    {
                        section = new GroupPart("Linked Apps");
                        Parts.Add(section);
                    }
                    var part = new AppIdPart(Parts, appIdJson);
                    Parts.Add(part);
                    section.Parts.Add(part);
                }

                // Hide the grouped parts 
                if (section != null)
                {
                    section.IsVisible = true;
                    section.IsVisible = false;
                }
            }
           
        }


        private void BuildDocumentDownload(DocumentModel document)
        {
            if (document == null)
                return;
            // Without a session no document part is added, even if content is stored locally.
            var session = Item.Vault.GetWorkspace().WorkspaceAccount.Session;
            if(session == null) {
                return;
            }

            // The loader runs only when the part invokes it, works on the thread pool, and returns
            // null when nothing is stored and no download applies.
            Parts.Add(new DocumentPart(document, async (fileName) => {
                var content = await Task.Run(async () => {
                    var content = await The.Database.GetDocumentContentAsync(Item.Vault.Account.AccountId, Item.Vault.VaultId, Item.Vault.IsLocal, Item.ItemUuid, document.Id);
                    // Stored content is used first; a download happens only for non-local vaults,
                    // and only when a file name is passed or, without one, the document is under
                    // 1048576 in size and ends in .jpg, .png, .gif or .bmp in any case.
                    if (content == null && !Item.Vault.IsLocal && (fileName != null || (fileName == null && document.Size < 1048576 && (document.FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || document.FileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || document.FileName.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) || document.FileName.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))))) {
                        var operationHistory = new OperationHistory("downloading document");
                        string url;
                        // Newer documents use a different key
                        if (document.SigningKey != null)
                        {
                            url = $"/api/v2/file/{Item.Vault.VaultUuid}/{Item.ItemUuid}/{document.Id}";
                        } else {
                            url = $"/api/v1/file/{document.Id}";
                            // The v1 key is fetched only when the document has none yet, and is
                            // kept on the document for later calls.
                            if (document.V1SigningKey == null)
                            {
                                document.V1SigningKey = await session.GetV1FileKeyAsync(operationHistory, document.Id);
                            }
                        }

                        operationHistory.Add("id", document.Id);
                        content = await session.GetFileAsync(operationHistory, url, null);
                        // Downloaded content is saved with the current Unix time in seconds, so a
                        // later call can read it from the database.
                        The.Database.PostDocumentContent(Item.Vault.Account.AccountId, Item.Vault.VaultId, Item.Vault.IsLocal, Item.ItemUuid, document.Id, content, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        operationHistory.Flush(true);
                    }
                    return content;
                });
                return content;
            }));
        }

        void BuildDocumentUpload()
        {
            // Upload parts exist only for category "006" items with a session, and only in edit
            // models.
            if (Item.Category.CategoryUuid != "006")
                return;
            var session = Item.Vault.GetWorkspace().WorkspaceAccount.Session;
            if (session == null)
            {
                return;
            }

            if (this is ItemEditModel editModel)
            {
                Parts.Add(new DocumentPart(DetailsJson, editModel.DocumentUploadModel));
            }
        }

        void BuildSecureNotes(bool skipEmptyItems)
        {
            var notes = DetailsJson.GetString("notesPlain");
            // With skipping on, empty notes add nothing; otherwise a NotePart is added even for
            // empty notes.
            if (skipEmptyItems && string.IsNullOrEmpty(notes))
                return;
            Parts.Add(new NotePart(DetailsJson));
        }

        void BuildTags(bool skipEmtpyItems)
        {
            var tags = OverviewJson["tags"];
            // Skipped when tags are missing or all blank; the part is editable only for an edit
            // model whose CanSave is true.
            if (skipEmtpyItems && (tags == null || tags.All(x => string.IsNullOrWhiteSpace(x?.ToString()))))
            {
                return;
            }

            Parts.Add(new TagsPart(OverviewJson, this is ItemEditModel { CanSave: true }));
        }
        #endregion
    }
}
