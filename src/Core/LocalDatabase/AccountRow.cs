using System.Collections.Generic;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// One row of the accounts table. The collections start empty, so a new account can get its
    /// billing, keysets, categories and vaults before it is saved.
    /// </summary>
    public class AccountRow
    {
        public AccountRow()
        {
            AccountBilling = new HashSet<AccountBillingRow>();
            Categories = new HashSet<CategoryRow>();
            Keysets = new HashSet<KeysetRow>();
            Vaults = new HashSet<VaultRow>();
        }

        public long Id { get; set; }
        public string AccountState { get; set; }
        public long AccountTemplateVersion { get; set; }
        /// <summary>
        /// Migrations compare values such as "#Folder" exactly.
        /// </summary>
        public string AccountType { get; set; }
        public string AccountUuid { get; set; }
        public long AccountVersion { get; set; }
        public string BaseAttachmentUrl { get; set; }
        public string BaseAvatarUrl { get; set; }
        /// <summary>
        /// Keep the timestamps above 0: stored zeros are replaced by the current time, so a
        /// migration lifts them to 1.
        /// </summary>
        public long CreatedAt { get; set; }
        /// <summary>
        /// The migration to 6.8 fills this when it is null, from config or from a new short Uuid.
        /// </summary>
        public string DeviceUuid { get; set; }
        public string EncLogin { get; set; }
        public long? LastAuthAt { get; set; }
        /// <summary>
        /// ContentVersions.Server is the value the local account holds.
        /// </summary>
        public string Server { get; set; }
        public string TeamAvatar { get; set; }
        public string TeamName { get; set; }
        public long UpdatedAt { get; set; }
        public string UserAvatar { get; set; }
        public string UserEmail { get; set; }
        public string UserFirstName { get; set; }
        public long UserKeysetVersion { get; set; }
        public string UserLastName { get; set; }
        public string UserUuid { get; set; }
        public long UserVersion { get; set; }

        public virtual ICollection<AccountBillingRow> AccountBilling { get; set; }
        public virtual ICollection<CategoryRow> Categories { get; set; }
        public virtual ICollection<KeysetRow> Keysets { get; set; }
        public virtual ICollection<VaultRow> Vaults { get; set; }
    }
}
