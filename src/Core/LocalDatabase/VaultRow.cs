using System;
using System.Collections.Generic;

namespace TalroNix.OnePassword
{
    public class VaultRow 
    {
        public VaultRow() 
        {
            // All three collections start empty, so a new vault can be filled before saving
            // without null checks.
            Items = new HashSet<ItemRow>();

            Tags = new HashSet<TagRow>();

            VaultAccess = new HashSet<VaultAccessRow>();
        }

        public long Id { get; set; }
        public long AccountId { get; set; }
        public long ContentVersion { get; set; }
        public long ContentVersionPull { get; set; }
        public long ContentVersionPush { get; set; }
        public long CreatedAt { get; set; }
        /// <summary>
        /// EncAttrs is text here but a byte array in TagRow, so the two are not interchangeable.
        /// </summary>
        public string EncAttrs { get; set; }
        public long KeySn { get; set; }
        public long MetadataVersion { get; set; }
        public bool ShowInAllVaults { get; set; }
        public string Type { get; set; }
        public long UpdatedAt { get; set; }
        public string Uuid { get; set; }

        public virtual ICollection<ItemRow> Items { get; set; }

        public virtual ICollection<TagRow> Tags { get; set; }

        public virtual ICollection<VaultAccessRow> VaultAccess { get; set; }

        public virtual AccountRow Account { get; set; }
    }
}
