using System.Collections.Generic;

namespace TalroNix.OnePassword
{
    public class TagRow
    {
        public TagRow()
        {
            ItemTags = new HashSet<ItemTagRow>();
        }

        /// <summary>
        /// Id, EncAttrs and VaultId map table columns; EncAttrs is stored as raw bytes.
        /// </summary>
        public long Id { get; set; }
        public byte[] EncAttrs { get; set; }
        public long VaultId { get; set; }

        public virtual ICollection<ItemTagRow> ItemTags { get; set; }

        public virtual VaultRow Vault { get; set; }
    }
}
