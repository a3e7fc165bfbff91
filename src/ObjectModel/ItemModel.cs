/*
 * Turns an item's category, overview JSON and details JSON into an ordered list of display parts
 * that a view or edit screen binds to through the observable Parts collection. A derived model
 * calls BuildUi, which appends parts in a fixed order: header, username and password fields, URLs,
 * document download or upload, notes and sections, tags, web form details, password history and
 * dates. The details and overview JSON are handed to many parts and are sometimes edited in place,
 * for example when a blank username field or a missing URL entry is added. Whether the instance is
 * a view or an edit model changes several choices along the way, and the vault's reveal permission
 * is passed to the password parts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using TalroNix.OnePassword.Core.CacheDatabase;
using TalroNix.OnePassword.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
    public class ItemModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fields whose type is in this list stay in the web form details group, and any other type
        /// is dropped there. The empty string and null entries keep fields with a blank or missing
        /// type.
        /// </summary>
        private static string[] WebFormFieldTypesToDisplay = new[] { "T", "P", "E", "U", "N", "C", "TEL", "R", "S", "A", "", null };
        /// <summary>
        /// Reset while the username and password fields are built, then set to the last password
        /// part added, or left null when none was added.
        /// </summary>
        protected IPassword PasswordValue;
        /// <summary>
        /// Password text captured right after the fields are built; left as it was when no password
        /// part was found.
        /// </summary>
        protected string OriginalPasswordValue;

        public DisplayContext DisplayContext { get; }
        public long ItemId { get; }
        public Item Item { get; }
        public Category Category { get; }
        public ItemJson ItemJson { get; }
        public ItemOverview Overview { get; }
        public JObject DetailsJson { get; }
        public ObservableCollection<Part> Parts { get; } = new ObservableCollection<Part>();

        public string AccountTitle { get; }
        public bool AccountIsFrozen { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Category and itemJson are required, while overview and detailsJson are stored without
        /// checks even though BuildUi reads both. Account title and frozen flag are set only when
        /// the item's vault chain reaches account data; otherwise they keep null and false.
        /// </summary>
        protected ItemModel(DisplayContext displayContext, Item item, Category category, ItemJson itemJson, ItemOverview overview, JObject detailsJson, VaultData vault )
        {
            this.ItemId = item.Id;
            this.Item = item;
            this.DisplayContext = displayContext;
            this.Category = category ?? throw new ArgumentNullException(nameof(category));
            this.ItemJson = itemJson ?? throw new ArgumentNullException(nameof(itemJson));
            this.Overview = overview;
            this.DetailsJson = detailsJson;

            var itemVault = item.Data?.Vault.Data;
            var itemAccount = itemVault?.Account.Data;
            if(itemAccount != null)
            {
                this.AccountTitle = itemAccount.Title;
                this.AccountIsFrozen = itemVault.Account.IsFrozen();
            }
        }

        /// <summary>
        /// Parts is appended to and never cleared, so this should run once per instance. With
        /// skipEmptyItems true, blank values are dropped and the add-section and add-URL
        /// placeholders are left out.
        /// </summary>
        public void BuildUi(bool skipEmptyItems)
        {
            var isSecurityItem = this.Category.Uuid == "003";
            // When the attributes are absent or give no model, the null result makes
            // BuildDocumentDownload add nothing.
            var documentModel = DocumentModel.TryCreate(this.DetailsJson["documentAttributes"] as JObject);

            // BOTH UIs
            this.BuildHeader();
            // The returned field list is reused by BuildWebFormDetails, which filters it in place.
            var fields = this.BuildUserNameAndPasswordFields();
            this.BuildUrls(skipEmptyItems);
            if(this is ItemViewModel) this.BuildDocumentDownload(documentModel);
            else this.BuildDocumentUpload();
            // Category "003" puts the notes before the sections, and every other category puts
            // them after.
            if(isSecurityItem) this.BuildSecureNotes(skipEmptyItems);
            this.BuildSectionsUi(skipEmptyItems);
            if(!isSecurityItem) this.BuildSecureNotes(skipEmptyItems);
            this.BuildTags(skipEmptyItems);

            this.BuildWebFormDetails(fields);
            this.BuildPasswordHistory();

            // Finalize
            if(this.Item.Id!=0)
            {
                // Date parts appear only for items with a nonzero id.
                this.Parts.Add(new DateUpdatedPart(this.Item));
                this.Parts.Add(new DateCreatedPart(this.Item));
            }

            if(!Singleton<Config>.One.ConcealPasswords)
            {
                // Only parts with CanReveal true are revealed, so parts without reveal permission
                // stay concealed even when the config does not conceal passwords.
                foreach(var revealablePw in this.Parts.OfType<IPassword>().Where(static p => p.CanReveal))
                {
                    revealablePw.IsRevealed = true;
                }
            }
        }

        private void BuildHeader()
        {
            // The header always comes first in Parts.
            this.Parts.Add(new HeaderPart(this.Overview.Json, this.Category));

            // Account and vault parts need a display context that filters no vault ids; with a
            // null context the comparison is null == 0, which is false, so they are skipped.
            if(this.DisplayContext?.FilterByVaultId.Count==0)
            {
                var itemVault = this.Item.Data?.Vault;
                if(itemVault != null)
                {
                    var itemAccount = itemVault.Data?.Account;
                    if(itemAccount != null)
                    {
                        this.Parts.Add(new AccountPart(itemAccount));
                    }
                    this.Parts.Add(new VaultPart(itemVault));
                }
            }
        }

        /// <summary>
        /// Builds one SectionPart per JSON section, followed by its field parts and, for most
        /// sections, an add-field placeholder. With skipEmtpyItems false it ends with a placeholder
        /// for a new section.
        /// </summary>
        private void BuildSectionsUi(bool skipEmtpyItems)
        {
            var fac = new PartFactory(this.CanRevealPassword, this.Category);
            if(this.DetailsJson["sections"] is JArray secs)
            {
                // First the real sections
                foreach(var secData in secs.OfType<JObject>())
                {
                    var secFields = secData["fields"] as JArray;

                    // A section is skipped entirely when it has no fields array or when every
                    // field value is blank; All returns true on a fields array with no objects, so
                    // that case is skipped too. Address values are objects, so their street, city,
                    // state, country and zip are joined and tested, e.g. all five missing gives an
                    // empty string and counts as blank.
                    if(skipEmtpyItems && (secFields == null || secFields.OfType<JObject>().All(static x =>
                    {
                        if(x["v"] is JObject xObj) // Address detail
                        {
                            return string.IsNullOrWhiteSpace(xObj.GetString("street", null)
                                                             + xObj.GetString("city", null)
                                                             + xObj.GetString("state", null)
                                                             + xObj.GetString("country", null)
                                                             + xObj.GetString("zip", null));
                        }

                        return string.IsNullOrWhiteSpace(x["v"]?.ToString());
                    })))
                    {
                        continue;
                    }

                    var sectionPart = new SectionPart(fac, this.Parts, this.DetailsJson, secData);
                    var secName = secData.GetString("name", null);
                    // With skipEmtpyItems set, an untitled section keeps CanDelete false.
                    // Otherwise unnamed sections, "linked items", and sections holding a guarded
                    // field (outside category "003") stay undeletable, and all the others can be
                    // deleted.
                    if(skipEmtpyItems && string.IsNullOrWhiteSpace(secData.GetString("title", null)))
                        /* empty section, don't show delete and don't show add button */ ;
                    else if(string.IsNullOrEmpty(secName) ||
                            secName == "linked items" ||
                            (this.Category?.Uuid != "003" && secData.SelectTokens("fields[?(@.a.guarded=='yes')]").Any()))
                        /* Unnamed, linked items and guarded sections are protected */ ;
                    else
                        sectionPart.CanDelete = true;

                    this.Parts.Add(sectionPart);

                    if(secFields != null)
                        foreach(var secField in secFields.OfType<JObject>())
                        {
                            // Inside a kept section, blank field values are still filtered one by
                            // one, and fields for which the factory returns null are dropped.
                            if(skipEmtpyItems && string.IsNullOrWhiteSpace(secField["v"]?.ToString()))
                                continue;

                            var part = fac.Create(secField, sectionPart);
                            if(part != null)
                                this.Parts.Add(part);
                        }

                    // Don't add a add button for particular section types
                    if(secName != "linked items" && secName != "conflicts")
                        this.Parts.Add(new SectionFieldPlaceholderPart(sectionPart, this.Parts));
                }
            }

            if(!skipEmtpyItems)
            {
                // The new-section placeholder gets its own field placeholder, just as real
                // sections do.
                var emptyNewSectionButton = new SectionPlaceholderPart(fac, this.DetailsJson, this.Parts);
                this.Parts.Add(emptyNewSectionButton);
                this.Parts.Add(new SectionFieldPlaceholderPart(emptyNewSectionButton, this.Parts));
            }
        }

        /// <summary>
        /// Removes the given section object from the details JSON and does nothing when there is no
        /// sections array.
        /// </summary>
        private void DeleteSection(JObject sectionToDelete)
        {
            if(this.DetailsJson["sections"] is JArray secs)
                secs.Remove(sectionToDelete);
        }

        private List<JObject> BuildUserNameAndPasswordFields()
        {
            this.PasswordValue = null;
            var originalFields = this.DetailsJson["fields"] as JArray;
            // The local list is a new list over the same objects, so the in-place filtering in
            // BuildWebFormDetails leaves the JSON array intact; a missing array yields an empty
            // list.
            var fields = originalFields?.OfType<JObject>().ToList() ?? new List<JObject>();

            // first the username
            var userNameFields = fields.Where(static field => field.GetString("designation", null) == "username").ToList();
            var hasDecentPasswordLocation = this.ItemJson.TemplateUuid == "001" || this.ItemJson.TemplateUuid == "005";
            // For templates "001" and "005", an edit model with a fields array but no
            // username-designated field gets a blank username field. It is added to the JSON and
            // to userNameFields but not to the local fields list, so it does not reappear among
            // the web form details.
            if(hasDecentPasswordLocation && this is ItemEditModel && originalFields != null && userNameFields.Count == 0)
            {
                var o = new JObject { ["value"] = "", ["id"] = "username", ["name"] = "username", ["type"] = "T", ["designation"] = "username" };
                originalFields.Add(o);
                userNameFields.Add(o);
            }

            foreach(var un in userNameFields)
            {
                // If view model, bail out if empty
                if(this is ItemViewModel && un.GetString("value", null).IsNullOrEmpty())
                    continue;

                this.Parts.Add(new WebFormTextPart("username", un));
            }

            // make sure we still list the password AFTER the username if there is one
            // also we sometimes have an empty item in order to seed the ItemEditModel with a password
            if(!this.DetailsJson.GetString("password", null).IsNullOrEmpty() || (this.Category.Uuid == "005" && this is ItemEditModel))
            {
                // Built from the top-level password value when that value is non-empty, or always
                // for an edit model of category "005".
                var genPassword = new PasswordPart(this.DetailsJson, this.CanRevealPassword);
                this.Parts.Add(genPassword);
                this.PasswordValue = genPassword;
            }

            // now fields that require passwords
            foreach(var pw in fields.Where(static field => field.GetString("designation", null) == "password").ToList())
            {
                // If view model, bail out if empty
                if(this is ItemViewModel && pw.GetString("value", null).IsNullOrEmpty())
                    continue;

                var webPasswordPart = new WebFormPasswordPart("password", pw, this.CanRevealPassword);
                this.Parts.Add(webPasswordPart);
                // Each designated password field becomes a part, and the last one added overrides
                // any top-level password part as PasswordValue.
                this.PasswordValue = webPasswordPart;
            }

            if(this.PasswordValue != null)
                this.OriginalPasswordValue = this.PasswordValue.Password;

            return fields;
        }

        /// <summary>
        /// True only when the vault data and its permissions exist and allow reveal, so a missing
        /// link in the chain gives false.
        /// </summary>
        private bool CanRevealPassword => this.Item.Data?.Vault.Data?.Permissions.CanRevealPassword == true;

        /// <summary>
        /// Receives the full field list, including username and password fields already shown
        /// above, so those appear again inside the group.
        /// </summary>
        private void BuildWebFormDetails(List<JObject> fields)
        {
            // remove any item that we'd better put elsewhere or that we just don't care about
            for(var i = fields.Count - 1; i >= 0; --i)
            {
                var type = fields[i].GetString("type", null);
                if(!WebFormFieldTypesToDisplay.Contains(type))
                    fields.RemoveAt(i);
            }

            // if not left with anything, don't show the section
            if(fields.Count == 0)
                return;

            var section = new GroupPart("Web form details", "Show web form details", "Hide web form details");
            this.Parts.Add(section);

            // add remaining fields
            foreach(var field in fields)
            {
                // A field counts as a password by type "P" or by a password designation. A missing
                // name falls back to "password" or "username".
                var isPassword = field.GetString("type", null) == "P" || field.GetString("designation", null) == "password";
                Part item;
                var fieldName = field.GetString("name", null);
                if(isPassword)
                    item = new WebFormPasswordPart(fieldName ?? "password", field, this.CanRevealPassword);
                else
                    item = new WebFormTextPart(fieldName ?? "username", field);
                this.Parts.Add(item);
                // Each part goes into Parts and into the group's own list, which the group shows
                // or hides.
                section.Parts.Add(item);
            }

            // The group ends up hidden, so its fields start collapsed.
            section.IsVisible = true;
            section.IsVisible = false;
        }

        private void BuildPasswordHistory()
        {
            // PASSWORD HISTORY
            if(!(this.DetailsJson["passwordHistory"] is JArray pwHistory) || pwHistory.Count == 0)
                return;

            var group = new GroupPart("Previously used passwords", "Show previously used passwords", "Hide previously used passwords");
            this.Parts.Add(@group);
            foreach(var previousPass in pwHistory.OfType<JObject>())
            {
                var createdTime = previousPass["time"];
                // An integer time is read as Unix seconds and formatted. Any other token is shown
                // as its text, and a missing time gives null.
                var createdAtText = createdTime != null && createdTime.Type == JTokenType.Integer ? UnixSeconds.GeneralDateShortTime((long)createdTime) : createdTime?.ToString();

                var passwordHistoryPart = new PasswordHistoryPart(createdAtText, previousPass.GetString("value", null), this.CanRevealPassword);
                this.Parts.Add(passwordHistoryPart);
                @group.Parts.Add(passwordHistoryPart);
            }

            group.IsVisible = true;
            group.IsVisible = false;
        }

        private void BuildUrls(bool skipEmptyItems)
        {
            if(!(this.Overview.Json is JObject overview))
                return;

            var firstUrl = overview.GetString("url", null);
            var urls = overview["URLs"] as JArray;
            // If the overview's single url is not among the URLs entries, it is appended as a
            // "website" entry, and the array is created if needed; this edits the overview JSON.
            // E.g. url "a" with URLs [{u:"b"}] becomes [{u:"b"},{l:"website",u:"a"}].
            if(!string.IsNullOrWhiteSpace(firstUrl) && (urls == null || !urls.OfType<JObject>().Any(x => x.GetString("u", null) == firstUrl)))
            {
                if(urls == null)
                    overview["URLs"] = urls = new JArray();

                urls.Add(new JObject { ["l"] = "website", ["u"] = firstUrl });
            }
            

            // Check to create a URL or an Autofill URL
            if(urls != null)
                foreach(var item in urls.OfType<JObject>())
                    this.Parts.Add(new UrlPart(this.Parts, item, $"onepasswdfill={this.ItemJson.Uuid}&onepasswdvault={this.Item.Data?.Vault.Data?.VaultUuid}"));

            // The add-URL placeholder is offered only when empties are shown and the category is
            // "001" or "005".
            if(!skipEmptyItems && (this.Category.Uuid == "001" || this.Category.Uuid == "005"))
                this.Parts.Add(new UrlPlaceholderPart(this.Parts, this.Overview.Json));
        }

        private void BuildDocumentDownload(DocumentModel document)
        {
            // Only team account data carries the session this part needs, so other accounts get no
            // download part.
            var session = (this.Item.Data?.Vault.Data?.Account.Data as TeamAccountData)?.Session;
            if(document == null || session == null)
                return;

            // The callback ignores the file name. It finds or creates the cache folder row with an
            // empty folder uuid for this account and vault on a pool thread, picks the file URL,
            // and syncs the file into that folder. It returns null when the vault or its data is
            // gone.
            this.Parts.Add(new DocumentPart(document, async fileName =>
            {
                var vault = this.Item.Data?.Vault;
                if(vault != null)
                {
                    var vaultData = vault.Data;
                    if(vaultData != null)
                    {
                        var cacheFolderRowId = await Task.Run(() =>
                        {
                            using var cache = new TalroNix.OnePassword.Core.CacheDatabase.CacheContext();
                            var folder = cache.Folders.FirstOrDefault(x => x.AccountId == vaultData.Account.Id && x.VaultId == vault.Id && x.FolderUuid == "");
                            if(folder == null)
                            {
                                // Create one
                                folder = new FolderRow { AccountId = vaultData.Account.Id, VaultId = vault.Id, FolderUuid = "" };
                                cache.Folders.Add(folder);
                                folder.UpdatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
                                cache.SaveChanges(true);
                            }

                            return folder.Id;
                        });

                        string url;
                        // A signing key selects the v2 URL. Otherwise the v1 URL is used, and the
                        // v1 file key is fetched once and stored on the document model for later
                        // calls.
                        if(document.SigningKey != null)
                        {
                            url = $"/api/v2/file/{vaultData.VaultUuid}/{this.ItemJson.Uuid}/{document.Id}";
                        }
                        else
                        {
                            url = $"/api/v1/file/{document.Id}";
                            if(document.V1SigningKey == null)
                            {
                                document.V1SigningKey = await session.GetV1FileKeyAsync(document.Id);
                            }
                        }

                        return await session.SyncFileAsync(cacheFolderRowId, document.Id, url);
                    }
                }
                return null;
            }));
        }

        private void BuildDocumentUpload()
        {
            // Only show document upload for Document item category.
            if(!(this.Category?.Uuid == "006"))
                return;

            // Upload also needs a team account session; without one, no part is added.
            var session = (this.Item.Data?.Vault.Data?.Account.Data as TeamAccountData)?.Session;
            if(session == null)
                return;

            if(this is ItemEditModel editModel)
            {
                this.Parts.Add(new DocumentPart(this.DetailsJson, editModel.DocumentUploadModel));
            }
        }

        private void BuildSecureNotes(bool skipEmptyItems)
        {
            var noteValue = this.DetailsJson.GetString("notesPlain", null);
            // When empties are shown, the note part is added even for a missing or empty note.
            if(skipEmptyItems && string.IsNullOrEmpty(noteValue))
                return;

            this.Parts.Add(new NotePart(this.DetailsJson));
        }

        private void BuildTags(bool skipEmptyItems)
        {
            var tags = this.Overview.Json["tags"];
            // Tags are skipped when they are missing or all blank, and an empty tags array counts
            // as blank because All is true on an empty sequence.
            if(skipEmptyItems && (tags == null || tags.All(static x => string.IsNullOrWhiteSpace(x?.ToString()))))
                return;

            this.Parts.Add(new TagsPart(this.Overview.Json));
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            this.PropertyChanged?.Invoke(this, e);
        }

        public string FindDesignatedUserName() => FindDesignatedUserName(this.DetailsJson);

        /// <summary>
        /// Lookup order is designation, then id, then name equal to "username"; the first matching
        /// value wins. Null is returned when nothing matches or detailsJson is null.
        /// </summary>
        public static string FindDesignatedUserName(JObject detailsJson)
        {
            if(detailsJson == null)
                return null;
            var usernameToken = detailsJson.SelectTokens("fields[?(@.designation=='username')].value").FirstOrDefault() ??
                                detailsJson.SelectTokens("fields[?(@.id=='username')].value").FirstOrDefault() ??
                                detailsJson.SelectTokens("fields[?(@.name=='username')].value").FirstOrDefault();
            return usernameToken?.ToString();
        }

        public string FindDesignatedPassword()
        {
            // Returns null without reveal permission, even when a password exists.
            if(!this.CanRevealPassword)
                return null;
            return FindDesignatedPassword(this.DetailsJson);
        }

        /// <summary>
        /// Uses the same order as the username lookup, with a last fallback to the first field of
        /// type "P".
        /// </summary>
        public static string FindDesignatedPassword(JObject detailsJson)
        {
            if(detailsJson == null)
                return null;
            var passwordToken = detailsJson.SelectTokens("fields[?(@.designation=='password')].value").FirstOrDefault() ??
                                detailsJson.SelectTokens("fields[?(@.id=='password')].value").FirstOrDefault() ??
                                detailsJson.SelectTokens("fields[?(@.name=='password')].value").FirstOrDefault() ??
                                detailsJson.SelectTokens("fields[?(@.type=='P')].value").FirstOrDefault();
            return passwordToken?.ToString();
        }
    }
}
