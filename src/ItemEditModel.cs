/*
 * Commits an edited item and models item details in memory. ItemEditModel.Commit first lets each
 * ISave part write its edits into the overview and details JSON. It then encrypts and queues any
 * pending document or icon upload, fills in defaults (title, URL labels, the top-level url) and
 * records password history and additional info. Finally it hands everything to the workspace,
 * optionally refreshing the screen and starting a sync. DetailRam parses a details JObject into
 * lists and can write them back; its Merge folds a losing copy into this one, sending differing
 * values to password history or a "conflicts" section. AddressRam gives addresses value equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Jsons;

namespace TalroNix.OnePassword
{
    internal sealed class ItemEditModel : ItemModel
    {
        /// <summary>
        /// Set before the permission check, so after any call that gets past the lock check, later
        /// calls on this instance only log a warning, even if the first call returned early for
        /// lack of permission.
        /// </summary>
        private bool IsSaveCalled;

        /// <summary>
        /// An ItemId of 0 marks an item not yet stored in the database.
        /// </summary>
        public bool IsExisting => Item.ItemId != 0;

        /// <summary>
        /// New items need create permission and existing ones need update permission; Commit
        /// applies the same rule before writing anything.
        /// </summary>
        public bool CanSave => Item.ItemId == 0 ? Item.Vault.Permissions.CanCreateItem : Item.Vault.Permissions.CanUpdateItem;

        /// <summary>
        /// A null Data means no document upload is pending; when set, Commit encrypts it and writes
        /// documentAttributes into the details.
        /// </summary>
        public DocumentUploadModel DocumentUploadModel { get; } = new DocumentUploadModel();

        /// <summary>
        /// A null Data leaves the icon alone, a non-empty array uploads a new custom icon, and an
        /// empty array removes the icon's "detail" entry.
        /// </summary>
        public DocumentUploadModel CustomIconUploadModel { get; } = new DocumentUploadModel();

        public ItemEditModel(ScreenItem item, ImDecryptedItem decryptItem)
            : base(item, decryptItem)
        {
        }

        /// <summary>
        /// Both flags default to true; passing false lets a caller batch several commits and
        /// refresh or sync once afterwards.
        /// </summary>
        public void Commit(bool refreshScreen = true, bool queueSync = true)
        {
            var vault = Item.Vault;

            // This returns before IsSaveCalled is set, so a commit refused while the app is locked
            // can still be retried later.
            if (vault.VaultKey == null || DetailsJson == null)
            {
                The.Console.Warning($"No vault key or item details to save item {Item.ItemId}, app locked?");
                return;
            }

            if (IsSaveCalled)
            {
                The.Console.Warning($"Save is already called for item {Item.ItemId}");
                return;
            }

            IsSaveCalled = true;

            // Because IsSaveCalled is already true, a permission failure also blocks any later
            // Commit on this instance.
            if (Item.ItemId == 0 && !vault.Permissions.CanCreateItem || Item.ItemId != 0 && !vault.Permissions.CanUpdateItem)
            {
                return;
            }

            // Parts write their edited values into the JSON first, so the title, URL and
            // password-history steps below see the edited state.
            foreach (var save in Parts.OfType<ISave>())
            {
                save.Save();
            }

            if (DocumentUploadModel.Data != null)
            {
                // Each document gets a fresh random AES-256-GCM key and nonce, both stored in the
                // details so the file can be decrypted later.
                var encryptionKey = new SymmetricKey(Uuid.CreateShort(), "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));
                var nonce = Cryptography.GenerateRandom(SymmetricKey.NonceSize);
                var encrypted = encryptionKey.EncryptBytes(DocumentUploadModel.Data, nonce);
                // The hash is taken over the ciphertext, matching the bytes that are actually
                // uploaded.
                var integrityHash = Cryptography.Sha256(encrypted);

                var history = new OperationHistory("staging file upload");
                history.Add("item id", Item.ItemId);
                Item.GetWorkspace().QueueForUpload(history, encrypted);
                history.Flush(true);

                // This replaces any earlier documentAttributes; the two sizes differ because
                // unencryptedSize is the plaintext length and encryptedSize the ciphertext length.
                DetailsJson["documentAttributes"] = new JObject
                {
                    ["fileName"] = DocumentUploadModel.FileName,
                    ["unencryptedSize"] = DocumentUploadModel.Data.Length,
                    ["encryptionKey"] = encryptionKey.ToJson(),
                    ["nonce"] = nonce.ToBase64UrlEncoded(),
                    ["integrityHash"] = integrityHash.ToBase64UrlEncoded(),
                    ["encryptedSize"] = encrypted.Length
                };
            }

            if (CustomIconUploadModel.Data != null)
            {
                if (CustomIconUploadModel.Data.Length > 0)
                {
                    var history = new OperationHistory("staging icon upload");
                    var encryptionKey = new SymmetricKey(Uuid.CreateShort(), "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));
                    var nonce = Cryptography.GenerateRandom(SymmetricKey.NonceSize);
                    var encrypted = encryptionKey.EncryptBytes(CustomIconUploadModel.Data, nonce);
                    // Assigning a new object replaces the whole "icons" entry, so only the new
                    // detail with its key and nonce remains.
                    OverviewJson["icons"] = new JObject
                    {
                        ["detail"] = new JObject
                        {
                            ["nonce"] = nonce.ToBase64UrlEncoded(),
                            ["encryptionKey"] = encryptionKey.ToJson()
                        }
                    };
                    Item.GetWorkspace().QueueForUpload(history, encrypted, true);
                    history.Flush(true);
                }
                else
                {
                    (OverviewJson["icons"] as JObject)?.Remove("detail");
                }
            }

            // An empty or missing title falls back to the document's file name, and when there is
            // none, to the category's singular name.
            if (string.IsNullOrEmpty(OverviewJson.GetString("title")))
            {
                OverviewJson["title"] = DocumentUploadModel.FileName ?? Item.Category.SingularName;
            }

            // Labels are filled in before the first URL is copied out below.
            ApplyDefaultUrlNames(OverviewJson["URLs"] as JArray);

            // The first URL's "u" is mirrored to the top-level "url"; a missing or blank value
            // removes the key so no stale URL is kept.
            var url = OverviewJson.SelectTokens("URLs[0].u").FirstOrDefault()?.ToString();
            if (string.IsNullOrWhiteSpace(url))
            {
                OverviewJson.Remove("url");
            }
            else
            {
                OverviewJson["url"] = url;
            }

            // Both updates read the JSON as left by the parts above, so they must run after the
            // ISave loop.
            UpdatePasswordHistory();
            UpdateAdditionalInfo();

            Item.GetWorkspace().Save(OverviewJson, DetailsJson, PasswordValue);

            if (refreshScreen)
            {
                App.Current.Workspace.ScheduleRefreshFromDatabase($"saved item {Item.ItemId} changes");
            }

            if (queueSync)
            {
                vault.GetWorkspace().WorkspaceAccount.StartSync();
            }
        }

        /// <summary>
        /// Gives every URL object with a blank "l" label a unique default name. Existing labels are
        /// collected first so defaults never collide with them. For example, labels ["website", "",
        /// ""] become ["website", "website 2", "website 3"]. Entries that are not JObjects are
        /// ignored, and a null array is a no-op.
        /// </summary>
        private static void ApplyDefaultUrlNames(JArray urls)
        {
            if (urls == null)
            {
                return;
            }

            var names = new HashSet<string>(
                urls
                .OfType<JObject>()
                .Select(x => new { x, l = x.GetString("l") })
                .Where(a => !string.IsNullOrWhiteSpace(a.l))
                .Select(a => a.l));
            // Shared across all entries, so a number tried once is never tried again; index 1
            // yields plain "website" and later ones "website N".
            var websiteIndex = 1;

            foreach (var url in urls.OfType<JObject>())
            {
                if (!string.IsNullOrWhiteSpace(url.GetString("l")))
                {
                    continue;
                }

                // The loop always ends because every attempt advances the index and only finitely
                // many names exist.
                while (true)
                {
                    var i = websiteIndex > 1 ? $"website {websiteIndex}" : "website";
                    websiteIndex++;
                    if (names.Add(i))
                    {
                        url["l"] = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Appends the original password with the current Unix time in seconds. Nothing is recorded
        /// when there is no password model, when the original was empty, or when the password did
        /// not change.
        /// </summary>
        private void UpdatePasswordHistory()
        {
            if (PasswordValue == null || string.IsNullOrEmpty(OriginalPasswordValue) || PasswordValue.Password == OriginalPasswordValue)
            {
                return;
            }

            // A missing key, or one holding something other than an array, is replaced with a new
            // empty array.
            if (!(DetailsJson["passwordHistory"] is JArray passwordHistory))
            {
                DetailsJson["passwordHistory"] = passwordHistory = new JArray();
            }

            passwordHistory.Add(new JObject
            {
                ["value"] = OriginalPasswordValue,
                ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }

        /// <summary>
        /// Additional info is recomputed from the details on every commit; a null result removes
        /// "ainfo" so the old summary does not linger.
        /// </summary>
        private void UpdateAdditionalInfo()
        {
            var additionalInfo = Import1Pif.GetAdditionalInfoFromDetails(Item.Category.GetWorkspace(), DetailsJson);
            if (additionalInfo != null)
            {
                OverviewJson["ainfo"] = additionalInfo;
            }
            else
            {
                OverviewJson.Remove("ainfo");
            }
        }
    }

    internal sealed class DocumentUploadModel
    {
        public string FileName
        {
            get;
            set;
        }

        public byte[] Data
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Holds an item's details as lists and fields; it loads them from a details JObject, writes
    /// them back with Save, and folds another copy in with Merge.
    /// </summary>
    public sealed class DetailRam
    {
        public readonly List<PasswordHistoryRam> PasswordHistory = new List<PasswordHistoryRam>();
        public readonly List<LoginFieldRam> LoginFields = new List<LoginFieldRam>();
        public readonly List<SectionRam> Sections = new List<SectionRam>();
        public string Password;
        public string Notes;
        public HtmlFormRam HtmlForm;
        public DocumentAttributesRam DocumentAttributes;

        private const string DefaultSectionName = "";
        /// <summary>
        /// Conflicting values found by Merge go into a section with this name, created on demand
        /// with the title "Conflicts".
        /// </summary>
        private const string ConflictsSectionName = "conflicts";
        private const string LinkedItemsSectionName = "linked items";

        /// <summary>
        /// A null json leaves every list empty and every reference field null; htmlForm and
        /// documentAttributes are read only when they are JSON objects.
        /// </summary>
        public DetailRam(JObject json = null)
        {
            if (json != null)
            {
                Password = json.GetString("password");
                Notes = json.GetString("notesPlain");
                PasswordHistory.AddRange(json.GetArray<JObject>("passwordHistory").Select(x => new PasswordHistoryRam(x)));
                LoginFields.AddRange(json.GetArray<JObject>("fields").Select(x => new LoginFieldRam(x)));
                Sections.AddRange(json.GetArray<JObject>("sections").Select(x => new SectionRam(x)));
                if (json["htmlForm"] is JObject htmlForm)
                {
                    HtmlForm = new HtmlFormRam(htmlForm);
                }
                if (json["documentAttributes"] is JObject documentAttributes)
                {
                    DocumentAttributes = new DocumentAttributesRam(documentAttributes);
                }
            }
        }

        /// <summary>
        /// Writes into the given object, or a new one, and returns it. Empty strings, empty lists
        /// and null objects are skipped, so a key already present in a passed-in json keeps its old
        /// value rather than being cleared. Password history is written newest RetiredAt first.
        /// </summary>
        public JObject Save(JObject json = null)
        {
            json = json ?? new JObject();

            if (string.IsNullOrEmpty(Password) == false)
            {
                json["password"] = Password;
            }

            if (string.IsNullOrEmpty(Notes) == false)
            {
                json["notesPlain"] = Notes;
            }

            if (PasswordHistory.Count > 0)
            {
                json["passwordHistory"] = new JArray(PasswordHistory.OrderByDescending(x => x.RetiredAt).Select(x => x.ToJson()));
            }

            if (LoginFields.Count > 0)
            {
                json["fields"] = new JArray(LoginFields.Select(x => x.Save()));
            }

            if (Sections.Count > 0)
            {
                json["sections"] = new JArray(Sections.Select(x => x.Save()));
            }

            if (HtmlForm != null)
            {
                json["htmlForm"] = HtmlForm.Save(json["htmlForm"] as JObject);
            }

            if (DocumentAttributes != null)
            {
                json["documentAttributes"] = DocumentAttributes.Save(json["documentAttributes"] as JObject);
            }

            return json;
        }

        /// <summary>
        /// Clears the conflict cache so this merge finds or creates its own conflicts section.
        /// Order matters: the password step fills PasswordHistory before MergeLoginFields checks
        /// it, and updatedAt becomes RetiredAt for passwords retired here.
        /// </summary>
        public void Merge(DetailRam lose, long updatedAt)
        {
            conflictFields = null;
            MergeDocumentAttributes(lose);
            MergeNotes(lose);
            MergeConflictingUsernames(lose);
            MergeConflictingPasswords(lose, updatedAt);
            MergeLoginFields(lose);
            MergeSections(lose);
            MergePasswordHistory(lose);
        }

        /// <summary>
        /// Returns the value of the first login field flagged as a username, or null if there is
        /// none.
        /// </summary>
        private string GetDesignatedUsername() =>
            LoginFields
            .Where(f => f.IsUserName)
            .Select(f => f.Value)
            .FirstOrDefault();

        private string GetDesignatedPassword() =>
            LoginFields
            .Where(f => f.IsPassword)
            .Select(f => f.Value)
            .FirstOrDefault();

        private void MergeDocumentAttributes(DetailRam lose)
        {
            // This copy's attachment wins; the losing copy only fills a missing one.
            this.DocumentAttributes = this.DocumentAttributes ?? lose.DocumentAttributes;
        }

        /// <summary>
        /// Blank losing notes change nothing. If this copy's notes are blank or contained in the
        /// losing notes, the losing notes are taken whole; otherwise the two are joined with a
        /// separator. For example, "a" and "ab" give "ab", while "a" and "b" give "a\n\n===\n\nb".
        /// </summary>
        private void MergeNotes(DetailRam lose)
        {
            if (string.IsNullOrWhiteSpace(lose.Notes))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(Notes) || lose.Notes.Contains(Notes))
            {
                Notes = lose.Notes;
            }
            else
            {
                Notes = $"{Notes}\n\n===\n\n{lose.Notes}";
            }
        }

        /// <summary>
        /// This copy's username stays in place; a different, non-empty losing username is kept as a
        /// string field titled "username" in the conflicts section.
        /// </summary>
        private void MergeConflictingUsernames(DetailRam lose)
        {
            var loseUsername = lose.GetDesignatedUsername();
            var thisUsername = GetDesignatedUsername();
            if ((string.IsNullOrEmpty(loseUsername) == false) && (loseUsername != thisUsername))
            {
                var conflicts = GetConflictFields(lose);
                conflicts.Add(new SectionFieldRam
                {
                    Kind = SectionFieldKinds.String,
                    Name = Uuid.CreateShort(),
                    Title = "username",
                    Value = loseUsername
                });
            }
        }

        /// <summary>
        /// Retires the losing Password and the losing designated password into history. If either
        /// side had a designated password, this copy's plain Password is also cleared and retired.
        /// For example, with this designated "A", Password "B" and losing Password "C", history
        /// gains "C" and then "B", and Password ends null.
        /// </summary>
        private void MergeConflictingPasswords(DetailRam lose, long updatedAt)
        {
            var loseDesignatedPassword = lose.GetDesignatedPassword();
            var thisDesignatedPassword = GetDesignatedPassword();
            var hadDesignated = (string.IsNullOrEmpty(loseDesignatedPassword) == false) || (string.IsNullOrEmpty(thisDesignatedPassword) == false);
            MergeConflictingPassword(lose.Password);
            MergeConflictingPassword(loseDesignatedPassword);
            if (hadDesignated && string.IsNullOrEmpty(this.Password) == false)
            {
                // password was designated, and is no longer; save it to the history.
                var thisChanged = this.Password;
                this.Password = null;
                MergeConflictingPassword(thisChanged);
            }
            return;

            // Skips empty values, values already in history, and values equal to this copy's
            // designated password (captured before the merge) or to the current Password.
            void MergeConflictingPassword(string password)
            {
                if ((string.IsNullOrEmpty(password) == false)
                    && (password != thisDesignatedPassword)
                    && (password != this.Password)
                    && this.PasswordHistory.All(x => x.Value != password))
                {
                    PasswordHistory.Add(new PasswordHistoryRam
                    {
                        Value = password,
                        RetiredAt = updatedAt
                    });
                }
            }
        }

        /// <summary>
        /// Only losing fields with a non-empty value are considered, and only when that value
        /// matches no login field and no section field here. A field with the same name becomes a
        /// conflict entry, unless it is a password already held or retired; otherwise it is added,
        /// losing its designation if this copy already uses it.
        /// </summary>
        private void MergeLoginFields(DetailRam lose)
        {
            foreach (var loseField in lose.LoginFields.Where(f => string.IsNullOrEmpty(f.Value) == false && LoginFields.All(x => x.Value != f.Value) && CanMergeAgainst(f.Value)))
            {
                var thisField = LoginFields.FirstOrDefault(x => x.Name == loseField.Name);
                if (thisField != null)
                {
                    if (thisField.Value == loseField.Value)
                    {
                        continue;
                    }

                    if (loseField.IsPassword && (this.Password == loseField.Value || this.PasswordHistory.Any(x => x.Value == loseField.Value)))
                    {
                        continue;
                    }

                    var conflicts = GetConflictFields(lose);
                    conflicts.Add(new SectionFieldRam
                    {
                        Name = $"{loseField.Name}_conflict_{Uuid.CreateShort()}",
                        Value = loseField.Value,
                        Kind = loseField.Type == "P" || loseField.IsPassword || loseField.Name == "password" ? SectionFieldKinds.Concealed : SectionFieldKinds.String
                    });
                    continue;
                }

                if (string.IsNullOrEmpty(loseField.Designation) == false)
                {
                    var designated = LoginFields.Any(x => x.Designation == loseField.Designation);
                    if (designated)
                    {
                        // can't have two things with the same designated value
                        loseField.Designation = null;
                    }
                }
                LoginFields.Add(loseField);
            }
        }

        /// <summary>
        /// Each losing field is matched by name across all sections, preferring the section with
        /// the same name. Unmatched fields are added to the same-named section, which is created if
        /// needed. Matched fields whose value does not already appear in a section are copied into
        /// conflicts under a fresh name.
        /// </summary>
        private void MergeSections(DetailRam lose)
        {
            foreach (var loseSection in lose.Sections)
            {
                foreach (var loseField in loseSection.Fields)
                {
                    var matchingFieldOfAnySection = Sections.SelectMany(s => s.Fields, (s, f) => new { s, f })
                        .Where(e => e.f.Name == loseField.Name)
                        .OrderBy(g => g.s.Name != loseSection.Name)
                        .Select(i => i.f)
                        .FirstOrDefault();

                    if (matchingFieldOfAnySection == null)
                    {
                        var thisSection = GetSection(Sections, loseSection.Name, loseSection.Title);
                        thisSection.Add(loseField);
                        continue;
                    }

                    if (!CanMergeAgainst(loseField.Value))
                    {
                        continue;
                    }

                    // there is already a field with the same name in this or another section; put the new field in the conflicts section
                    var conflicts = GetConflictFields(lose);
                    conflicts.Add(new SectionFieldRam
                    {
                        Kind = loseField.Kind,
                        Name = Uuid.CreateShort(),
                        Title = loseField.Title,
                        Value = loseField.Value,
                        AutoCapitalization = loseField.AutoCapitalization,
                        AutoCorrection = loseField.AutoCorrection,
                        ClipboardFilter = loseField.ClipboardFilter,
                        IsMultiline = loseField.IsMultiline,
                        IsGuarded = false,
                        Keyboard = loseField.Keyboard,
                        NoGenerate = loseField.NoGenerate
                    });
                }
            }
        }

        /// <summary>
        /// Losing entries whose value is already recorded are dropped, so this copy's RetiredAt for
        /// that value is kept.
        /// </summary>
        private void MergePasswordHistory(DetailRam lose)
        {
            PasswordHistory.AddRange(lose.PasswordHistory.Where(x => PasswordHistory.Any(y => y.Value == x.Value) == false));
        }

        /// <summary>
        /// Returns false when any section field, conflicts included, already holds an equal value
        /// (compared with object.Equals), which prevents the same value from being added twice.
        /// </summary>
        private bool CanMergeAgainst(object value)
        {
            return Sections
                .SelectMany(s => s.Fields, (s, f) => new { s, f })
                .Where(a => object.Equals(a.f.Value, value))
                .Select(a => a.f)
                .Any() == false;
        }

        /// <summary>
        /// The conflicts section is created lazily, only when the first conflict is recorded, so a
        /// merge without conflicts adds no empty section.
        /// </summary>
        private List<SectionFieldRam> conflictFields;

        private List<SectionFieldRam> GetConflictFields(DetailRam lose)
        {
            if (conflictFields == null)
            {
                conflictFields = GetSection(Sections, ConflictsSectionName, "Conflicts");
            }

            return conflictFields;
        }

        /// <summary>
        /// Returns the live Fields list of the first section with the given name, appending a new
        /// section when none exists; callers add fields to that list directly.
        /// </summary>
        private List<SectionFieldRam> GetSection(List<SectionRam> sections, string name, string title)
        {
            var value = sections.FirstOrDefault(x => x.Name == name);
            if (value == null)
            {
                sections.Add(value = new SectionRam
                {
                    Name = name,
                    Title = title
                });
            }
            return value.Fields;
        }
    }

    /// <summary>
    /// Two addresses are equal when all five strings match with ordinal comparison.
    /// </summary>
    internal sealed class AddressRam
    {
        public string Street;
        public string City;
        public string Country;
        public string Zip;
        public string State;

        public override bool Equals(object obj)
        {
            var ar = obj as AddressRam;
            return ar != null && ar.Street == Street && ar.City == City && ar.Country == Country && ar.Zip == Zip && ar.State == State;
        }

        public override int GetHashCode()
        {
            // Equal addresses concatenate to the same string and so share a hash code, which keeps
            // this consistent with Equals.
            return (Street + City + Country + Zip + State)?.GetHashCode() ?? 0;
        }
    }
}
