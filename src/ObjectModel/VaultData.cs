/*
 * Holds one vault's identity, display fields and key, and turns encrypted item rows from the local
 * database into decrypted item results. The constructor copies identity from a vault row and
 * resolves the owning account and a logger. VaultKey is set separately and must be present before
 * decryption yields content; without it, decryption returns an empty result. The display setters
 * compare before assigning, so PropertyChanged fires only on a real change, and each reuses one
 * cached static event args instance.
 */
using TalroNix.OnePassword.Core.LocalDatabase;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;

namespace TalroNix.OnePassword.ObjectModel
{
    [System.Diagnostics.DebuggerDisplay("V{Id}: {Title}")]
    internal abstract class VaultData : INotifyPropertyChanged
    {
        #region Data.

        protected ILogger Logger;
        public long Id { get; set; }
        public Account Account { get; }
        public string VaultUuid { get; }
        public string VaultType { get; }

        private string _Title;
        private string _Subtitle;
        private byte[] _IconBytes;
        private VaultPermissions _Permissions;

        public VaultPermissions Permissions
        {
            get => _Permissions;
            set
            {
                if (_Permissions != value)
                {
                    _Permissions = value;
                    OnPropertyChanged(_PermissionsChangedEventArgs);
                }
            }
        }

        private static readonly PropertyChangedEventArgs _PermissionsChangedEventArgs = new PropertyChangedEventArgs(nameof(Permissions));

        public SymmetricKey VaultKey { get; set; }

        public string Title
        {
            get => _Title;
            set
            {
                if (_Title != value)
                {
                    _Title = value;
                    OnPropertyChanged(_TitleChangedEventArgs);
                }
            }
        }

        private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs(nameof(Title));

        public string Subtitle
        {
            get => _Subtitle;
            set
            {
                if (_Subtitle != value)
                {
                    _Subtitle = value;
                    OnPropertyChanged(_SubtitleChangedEventArgs);
                }
            }
        }

        private static readonly PropertyChangedEventArgs _SubtitleChangedEventArgs = new PropertyChangedEventArgs(nameof(Subtitle));

        public byte[] IconBytes
        {
            get => _IconBytes;
            set
            {
                // Empty arrays are stored as null, so an empty icon and a missing icon are the
                // same value and switching between them raises no notification.
                var newIconBytes = !(value is null || value.Length == 0) ? value : null;

                // This is a reference comparison, so a new array with identical contents still
                // counts as a change and raises a notification.
                if (_IconBytes != newIconBytes)
                {
                    _IconBytes = newIconBytes;
                    OnPropertyChanged(_IconBytesChangedEventArgs);
                }
            }
        }

        private static readonly PropertyChangedEventArgs _IconBytesChangedEventArgs = new PropertyChangedEventArgs(nameof(IconBytes));

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Data.

        #region Methods.

        /// <summary>
        /// For Id 7 this gives "V7", the same prefix the debugger display uses.
        /// </summary>
        public override string ToString() => string.Format("V{0}", Id);

        /// <summary>
        /// Runs synchronously. It wraps the row's still-encrypted overview and details with its
        /// metadata in Json, and stores their decrypted forms in Overview and Details.
        /// </summary>
        public DecryptItemResult DecryptItemRowAsync(ItemRow itemRow)
        {
            if (itemRow is null)
            {
                // With no row there is no id to report, so the empty result carries 0.
                return DecryptItemResult.Empty(0);
            }

            // The key is read once, so the null check and both decrypt calls use the same key even
            // if VaultKey is reassigned meanwhile.
            var vaultKey = VaultKey;

            if (vaultKey is null)
            {
                return DecryptItemResult.Empty(itemRow.Id);
            }

            // Trashed 1 (or any nonzero value) becomes "Y" and 0 becomes "N". The created and
            // updated times are converted from Unix seconds.
            var result = new DecryptItemResult
            {
                Id = itemRow.Id,
                Json = new TeamItemJson(new JObject
                {
                    ["itemVersion"] = itemRow.Version,
                    ["encOverview"] = Json.TryParse(itemRow.Overview),
                    ["encDetails"] = Json.TryParse(itemRow.Details),
                    ["faveIndex"] = itemRow.FaveIndex,
                    ["trashed"] = itemRow.Trashed != 0 ? "Y" : "N",
                    ["uuid"] = itemRow.Uuid,
                    ["templateUuid"] = itemRow.CategoryUuid,
                    ["createdAt"] = UnixSeconds.ToDateTimeOffset(itemRow.CreatedAt),
                    ["updatedAt"] = UnixSeconds.ToDateTimeOffset(itemRow.UpdatedAt),
                }),
                Overview = ItemOverview.CreateFromTeamOrOpvOverviewJson(vaultKey.DecryptToBytes(new Jwe(itemRow.Overview)).ToStringFromUtf8()),
                Details = vaultKey.DecryptToJson(new Jwe(itemRow.Details)),
            };
            return result;
        }

        #endregion Methods.

        #region Contructors.

        protected VaultData(VaultRow row)
        {
            if (row is null)
            {
                throw new ArgumentNullException(nameof(row));
            }
            Id = row.Id;
            // The logger category joins the runtime type name and Id, so a row with Id 42 gets a
            // category ending in ":42". Changing Id later does not rename it.
            Logger = The.LoggerFactory.CreateLogger($"{GetType().Name}:{Id}");
            // The account is looked up by the row's account id through the shared account manager.
            Account = The.AccountManager[row.AccountId];
            VaultUuid = row.Uuid;
            VaultType = row.Type;
        }

        #endregion Contructors.

        #region Events.

        /// <summary>
        /// The null-conditional call makes raising the event a no-op when nothing is subscribed.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);

        #endregion Events.
    }
}
