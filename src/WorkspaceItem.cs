using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// One item of a vault, filled from its database row: the overview is decrypted on Refresh, the
    /// details only by the indexer (SlowIndex) and on demand (Decrypt).
    /// </summary>
    internal sealed class WorkspaceItem
    {
        public WorkspaceVault WorkspaceVault { get; }
        public WorkspaceCategory WorkspaceCategory { get; }
        public ScreenItem ScreenItem { get; }

        public long ItemId { get; private set; }
        public string ItemUuid { get; private set; }
        public long CreatedAt { get; private set; }
        public long UpdatedAt { get; private set; }
        public long Version { get; private set; }
        public string Title { get; private set; }
        public string Subtitle { get; private set; }
        public bool IsTrashed { get; private set; }
        public bool IsChanged { get; private set; }
        public bool IsRefused { get; private set; }
        public long FavoriteIndex { get; private set; }
        public bool IsFavorite => FavoriteIndex != 0;
        public Scopes Scope { get; private set; }
        public string[] Tags { get; private set; } = Array.Empty<string>();
        public List<ItemUrl> Urls { get; private set; } = new List<ItemUrl>();
        public WorkspaceImage CustomItemImage { get; private set; }

        /// <summary>
        /// Overview text (title, subtitle, URLs, tags) joined by line breaks; the indexer adds the
        /// text of the details.
        /// </summary>
        public string AllText { get; private set; }

        public Watchtower.Message WatchtowerMessage { get; private set; }
        public short PasswordAgeDays { get; private set; }
        public bool IsWeakPassword { get; private set; }
        public int PasswordHash { get; private set; }
        public string PasswordHint { get; private set; }

        private string OverviewText;
        private byte[] IndexedDetails;
        private long? PasswordSince;

        public WorkspaceItem(WorkspaceVault vault, WorkspaceCategory category, string itemUuid = null)
        {
            WorkspaceVault = vault ?? throw new ArgumentNullException(nameof(vault));
            WorkspaceCategory = category;
            ItemUuid = itemUuid;
            ScreenItem = new ScreenItem(this);
        }

        private WorkspaceData WorkspaceData => WorkspaceVault.WorkspaceAccount.WorkspaceData;

        public void Refresh(ItemRow itemRow)
        {
            ItemId = itemRow.Id;
            ItemUuid = itemRow.Uuid;
            CreatedAt = itemRow.CreatedAt;
            UpdatedAt = itemRow.UpdatedAt;
            Version = itemRow.Version;
            FavoriteIndex = itemRow.FaveIndex;
            IsTrashed = itemRow.Trashed != 0;
            IsChanged = itemRow.LocalEditCount != 0;
            IsRefused = (itemRow.RejectedBuildVersion ?? 0) != 0 || !string.IsNullOrEmpty(itemRow.RejectionReason);

            var overview = WorkspaceVault.VaultKey?.DecryptToJson(new Jwe(itemRow.Overview));
            if (overview == null)
            {
                // Locked or undecryptable: nothing of the content is kept.
                Title = null;
                Subtitle = null;
                Tags = Array.Empty<string>();
                Urls = new List<ItemUrl>();
                Scope = Scopes.Default;
                CustomItemImage = null;
                OverviewText = null;
                AllText = null;
                IndexedDetails = null;
                WatchtowerMessage = null;
                PasswordAgeDays = 0;
                IsWeakPassword = false;
                PasswordHash = 0;
                PasswordHint = null;
                return;
            }

            var overviewRam = new OverviewRam(overview);
            Title = overviewRam.Title;
            // Line breaks become spaces so the subtitle stays on one line.
            Subtitle = overviewRam.AdditionalInfo?.Replace("\n", " ").Replace("\r", " ");
            Tags = overviewRam.Tags.ToArray();
            var urls = overviewRam.Urls.ToList();
            if (!string.IsNullOrEmpty(overviewRam.PrimaryUrl) && urls.All(x => x.Url != overviewRam.PrimaryUrl))
            {
                urls.Add(new ItemUrl { Url = overviewRam.PrimaryUrl, Label = "" });
            }
            foreach (var url in urls)
            {
                url.NakedDomain = UrlTools.GetNakedDomainFromUrl(url.Url);
            }
            Urls = urls;
            Scope = overviewRam.Scope;
            RefreshCustomItemImage(overview["icons"]?["detail"] as JObject);
            var overviewText = overviewRam.GetAllText();

            // The item is indexed again only when its overview text or its details changed; until
            // then AllText holds the overview text alone.
            if (overviewText != OverviewText || IndexedDetails == null || itemRow.Details == null || !IndexedDetails.SequenceEqual(itemRow.Details))
            {
                OverviewText = overviewText;
                AllText = overviewText;
                IndexedDetails = itemRow.Details;
                The.IndexerThread.QueueToIndex(this, itemRow.Details);
            }
        }

        /// <summary>
        /// Called by the indexer, possibly for several items at once: adds the text of the details to
        /// AllText and works out the password facts the security links count.
        /// </summary>
        public void SlowIndex(byte[] encryptedDetails)
        {
            var details = WorkspaceVault.VaultKey?.DecryptToJson(new Jwe(encryptedDetails));
            if (details == null)
            {
                return;
            }

            var detailRam = new DetailRam(details);
            var allTextBuilder = new AllTextBuilder();
            allTextBuilder.Add(OverviewText);
            allTextBuilder.Add(detailRam.DocumentAttributes?.FileName);
            allTextBuilder.Add(detailRam.Notes);
            foreach (var field in detailRam.LoginFields.Where(x => !x.IsPassword && x.Type != "P"))
            {
                allTextBuilder.Add(field.Value);
            }
            foreach (var section in detailRam.Sections)
            {
                allTextBuilder.Add(section.Title);
                foreach (var field in section.Fields)
                {
                    allTextBuilder.Add(field.Title);
                    if (field.Kind != SectionFieldKinds.Concealed && field.Value is string text)
                    {
                        allTextBuilder.Add(text);
                    }
                }
            }
            AllText = allTextBuilder.ToString();

            var password = ItemModel.FindDesignatedPassword(details) ?? detailRam.Password;
            if (string.IsNullOrEmpty(password))
            {
                PasswordHash = 0;
                PasswordHint = null;
                IsWeakPassword = false;
            }
            else
            {
                PasswordHash = password.GetHashCode();
                PasswordHint = password.Length.ToString();
                IsWeakPassword = new PasswordStrengthProvider().Estimate(password).Quality <= 35;
            }

            // The password dates from its last retirement, or from the item's creation when it has
            // no history.
            var lastRetiredAt = detailRam.PasswordHistory.Select(x => x.RetiredAt).DefaultIfEmpty(0).Max();
            var passwordSince = lastRetiredAt != 0 ? lastRetiredAt : CreatedAt;
            PasswordAgeDays = string.IsNullOrEmpty(password) || passwordSince == 0 ? (short)0
                : (short)Math.Min(short.MaxValue, Math.Max(0, (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - passwordSince) / 86400));
            PasswordSince = passwordSince;
            RefreshWatchtowerMessage();
        }

        /// <summary>
        /// Works the alert out from the Watchtower's rules, once the item is indexed.
        /// </summary>
        private void RefreshWatchtowerMessage()
        {
            if (PasswordSince is long passwordSince)
            {
                WatchtowerMessage = The.Watchtower.GetMessage(passwordSince, Urls.Select(x => x.NakedDomain ?? ""));
            }
        }

        /// <summary>
        /// The rules load after the items are indexed, and again each day: every item's alert is
        /// worked out again on the workspace thread, then shown.
        /// </summary>
        public static void RefreshWatchtowerMessages(WorkspaceData workspace)
        {
            workspace.RunSlow(async () =>
            {
                foreach (var item in workspace.Accounts.SelectMany(x => x.Vaults).SelectMany(x => x.Items))
                {
                    item.RefreshWatchtowerMessage();
                }
                await workspace.RefreshItemsAsync("watchtower rules loaded");
            });
        }

        public string GetSoftwareNameForRichIcons() => Title;

        #region Decrypt

        public ImDecryptedItem Decrypt()
        {
            return ItemId == 0 ? ImDecryptedItem.Empty : DecryptRow(WorkspaceVault.WorkspaceAccount.Database.GetItemRow($"decrypting item {ItemId}", ItemId));
        }

        public async Task<ImDecryptedItem> DecryptAsync()
        {
            return ItemId == 0 ? ImDecryptedItem.Empty : DecryptRow(await The.Database.GetItemRowAsync($"decrypting item {ItemId}", ItemId));
        }

        private ImDecryptedItem DecryptRow(ItemRow itemRow)
        {
            var vaultKey = WorkspaceVault.VaultKey;
            if (itemRow == null || vaultKey == null)
            {
                return ImDecryptedItem.Empty;
            }

            var stopwatch = Stopwatch.StartNew();
            var result = new ImDecryptedItem(vaultKey.DecryptToJson(new Jwe(itemRow.Overview)), vaultKey.DecryptToJson(new Jwe(itemRow.Details)));
            WorkspaceData.ItemDecryptTime.Increment(stopwatch.ElapsedMilliseconds);
            WorkspaceData.ItemDecryptCount.Increment(1);
            return result;
        }

        #endregion

        #region Details

        /// <summary>
        /// Null when the item cannot be decrypted.
        /// </summary>
        public ItemViewModel CreateViewDetails()
        {
            var decryptedItem = Decrypt();
            return decryptedItem.IsSuccessfull ? new ItemViewModel(ScreenItem, decryptedItem) : null;
        }

        /// <summary>
        /// An edit of this item, starting from the content of originalItem (this item itself for an
        /// edit, another item for a copy) or, without one, from the category template.
        /// </summary>
        public ItemEditModel CreateDetailsEditViewModel(WorkspaceItem originalItem)
        {
            return WorkspaceMaxi.CreateDetailsEditViewModel(this, CancellationToken.None, originalItem);
        }

        public void Edit()
        {
            var maxi = WorkspaceData.Maxi;
            maxi.SaveUnfinishedEdit();
            WorkspaceData.SetMaxi(() =>
            {
                maxi.Details = CreateDetailsEditViewModel(this) ?? maxi.Details;
                maxi.Refresh();
            }, $"editing item {ItemId}");
        }

        #endregion

        #region Changes

        /// <summary>
        /// Writes the edited overview and details to the database, as a new row for a new item.
        /// </summary>
        public void Save(JObject overviewJson, JObject detailsJson, IPassword passwordValue)
        {
            var vaultKey = WorkspaceVault.VaultKey ?? throw new InvalidOperationException($"No vault key to save item {ItemId}.");
            if (!string.IsNullOrEmpty(passwordValue?.Password))
            {
                overviewJson["ps"] = (long)new PasswordStrengthProvider().Estimate(passwordValue.Password).Quality;
            }

            var overview = new Jwe(vaultKey.Encrypt(overviewJson)).ToJweBytes();
            var details = new Jwe(vaultKey.Encrypt(detailsJson)).ToJweBytes();
            var now = DateTimeOffset.Now.ToUnixTimeSeconds();

            using (var db = new Db($"saving item {ItemId}"))
            {
                ItemRow row = ItemId != 0 ? db.Items.FirstOrDefault(x => x.Id == ItemId) : null;
                if (row == null)
                {
                    row = new ItemRow
                    {
                        VaultId = WorkspaceVault.VaultId,
                        Uuid = ItemUuid ?? Uuid.CreateShort(),
                        CategoryUuid = WorkspaceCategory?.CategoryUuid,
                        CreatedAt = now,
                    };
                    db.Items.Add(row);
                }

                row.Overview = overview;
                row.Details = details;
                row.UpdatedAt = now;
                row.LocalEditCount++;
                row.RejectedBuildVersion = null;
                row.RejectionReason = null;

                if (db.SaveChanges() > 0)
                {
                    WorkspaceData.UpdateDatabaseCount.Increment();
                }

                ItemId = row.Id;
                ItemUuid = row.Uuid;
            }
        }

        /// <summary>
        /// Adds the tag to, or removes it from, the stored overview.
        /// </summary>
        public void UpdateTag(string tag, bool add)
        {
            var vaultKey = WorkspaceVault.VaultKey;
            var overview = Decrypt().OverviewJson;
            if (vaultKey == null || overview == null || string.IsNullOrEmpty(tag))
            {
                return;
            }

            var tags = overview.GetArray<JValue>("tags").Select(x => x.ToString()).ToList();
            if (add == tags.Contains(tag))
            {
                return;
            }

            if (add)
            {
                tags.Add(tag);
            }
            else
            {
                tags.Remove(tag);
            }

            if (tags.Count > 0)
            {
                overview["tags"] = new JArray(tags);
            }
            else
            {
                overview.Remove("tags");
            }

            WorkspaceVault.WorkspaceAccount.Database.UpdateOverview(ItemId, new Jwe(vaultKey.Encrypt(overview)).ToJweBytes());
        }

        public void RegisterUsage()
        {
            if (ItemId != 0)
            {
                WorkspaceVault.WorkspaceAccount.Database.UpdateItemUsage(WorkspaceVault.WorkspaceAccount.AccountId, WorkspaceVault.VaultUuid, ItemUuid, Version);
            }
        }

        /// <summary>
        /// Stores encrypted file content to be uploaded by the next sync: the item's icon, or its
        /// document.
        /// </summary>
        public void QueueForUpload(OperationHistory operationHistory, byte[] encryptedContent, bool placeholderOwnedIcon = false)
        {
            operationHistory.Add("item", ItemUuid);
            operationHistory.Add(placeholderOwnedIcon ? "icon bytes" : "document bytes", encryptedContent?.Length ?? 0);
            The.Database.PostUpload(WorkspaceVault.WorkspaceAccount.AccountId, WorkspaceVault.VaultId, ItemUuid, placeholderOwnedIcon, encryptedContent);
        }

        #endregion

        /// <summary>
        /// The custom icon is read from the local files table (a stored icon or one waiting for
        /// upload) and decrypted with the key kept in the overview.
        /// </summary>
        private void RefreshCustomItemImage(JObject icon)
        {
            var iconKey = SymmetricKey.FromJson(icon?["encryptionKey"] as JObject, requireKid: false);
            var nonce = icon.GetString("nonce").ToBytesFromBase64UrlEncoded();
            if (iconKey == null || nonce == null)
            {
                CustomItemImage = null;
                return;
            }

            var fileId = icon.GetString("fileId");
            var imageUuid = $"{ItemUuid}/{fileId}/{icon.GetString("nonce")}";
            var workspaceImage = CustomItemImage ?? new WorkspaceImage();
            CustomItemImage = workspaceImage;
            if (workspaceImage.Uuid == imageUuid)
            {
                return;
            }
            var account = WorkspaceVault.WorkspaceAccount;
            var vault = WorkspaceVault;
            var itemUuid = ItemUuid;
            WorkspaceData.RunSlow(() =>
            {
                workspaceImage.Refresh(imageUuid, WorkspaceData.ImageStore, _ =>
                {
                    var encrypted = account.Database.GetCustomIcon(account.AccountId, vault.VaultId, vault.IsLocal, itemUuid, fileId);
                    return encrypted == null ? null : iconKey.DecryptToBytes(encrypted, nonce);
                });
                WorkspaceData.RefreshScreen($"icon of item {itemUuid} loaded");
            });
        }
    }
}
