/*
 * Wraps a vault access-control bit mask and answers capability questions from it. Each Can
 * property requires every bit it names, so some capabilities depend on others. A frozen account
 * has its mask cut to a view-only subset when the value is built, and equality, hashing and the
 * name list all use the masked bits.
 */
using System.Collections.Generic;

namespace TalroNix.OnePassword
{
    struct VaultPermissions
    {
        /// <summary>
        /// Neither default includes SendItem, so CanSendItem is false for both; the folder default
        /// also lacks UpdateItem and CreateItem, leaving it view-only while still allowing export
        /// and print.
        /// </summary>
        public const long DefaultLocalVaultAcl
            = Acls.Read | Acls.UpdateItem | Acls.CreateItem | Acls.MoveToTrash | Acls.EmptyTrash | Acls.ViewHistory | Acls.RevealPassword | Acls.Import | Acls.Export | Acls.Print;
        public const long DefaultFolderVaultAcl
            = Acls.Read | Acls.RevealPassword | Acls.ViewHistory | Acls.Export | Acls.Print;


        long Acl;


        public bool CanCreateItem => HasPermission(Acls.CreateItem);
        public bool CanEmptyTrash => HasPermission(Acls.EmptyTrash | Acls.UpdateItem);
        /// <summary>
        /// Example: DefaultFolderVaultAcl holds Export, ViewHistory and RevealPassword, so
        /// CanExport is true even without edit rights.
        /// </summary>
        public bool CanExport => HasPermission(Acls.Export | Acls.ViewHistory | Acls.RevealPassword);
        public bool CanImport => HasPermission(Acls.Import | Acls.CreateItem);
        public bool CanMoveToTrash => HasPermission(Acls.MoveToTrash | Acls.UpdateItem);
        public bool CanPrint => HasPermission(Acls.Print | Acls.ViewHistory | Acls.RevealPassword);
        public bool CanRead => HasPermission(Acls.Read);
        public bool CanRevealPassword => HasPermission(Acls.RevealPassword);
        public bool CanSendItem => HasPermission(Acls.SendItem | Acls.ViewHistory | Acls.RevealPassword);
        public bool CanUpdateItem => HasPermission(Acls.UpdateItem | Acls.RevealPassword);
        public bool CanViewHistory => HasPermission(Acls.ViewHistory | Acls.RevealPassword);


        public VaultPermissions(long acl, bool isFrozenAccount = false)
        {
            // A frozen account keeps only AllowedWhenFrozen bits, otherwise the -1 mask keeps all;
            // a frozen DefaultLocalVaultAcl reduces to exactly DefaultFolderVaultAcl.
            Acl = acl & (isFrozenAccount ? Acls.AllowedWhenFrozen : -1);
        }

        /// <summary>
        /// Compares only the stored mask, so values built with and without the frozen flag are
        /// equal when they end with the same bits.
        /// </summary>
        public override bool Equals(object obj) => obj is VaultPermissions && ((VaultPermissions)obj).Acl == Acl;

        public override int GetHashCode() => Acl.GetHashCode();

        public override string ToString() => string.Join(", ", GetNames());

        public static bool operator ==(VaultPermissions a, VaultPermissions b) => a.Acl == b.Acl;

        public static bool operator !=(VaultPermissions a, VaultPermissions b) => a.Acl != b.Acl;


        /// <summary>
        /// True only when every bit of permission is set, not just any of them; the int argument is
        /// widened to long.
        /// </summary>
        bool HasPermission(int permission) => (Acl & permission) == permission;

        /// <summary>
        /// Yields names in this fixed order rather than bit order, for ToString; a default value
        /// with no bits yields nothing.
        /// </summary>
        IEnumerable<string> GetNames()
        {
            if (HasPermission(Acls.Read))
            {
                yield return "read";
            }
            if (HasPermission(Acls.UpdateItem))
            {
                yield return "update item";
            }
            if (HasPermission(Acls.CreateItem))
            {
                yield return "create item";
            }
            if (HasPermission(Acls.MoveToTrash))
            {
                yield return "move to trash";
            }
            if (HasPermission(Acls.EmptyTrash))
            {
                yield return "empty trash";
            }
            if (HasPermission(Acls.ViewHistory))
            {
                yield return "view history";
            }
            if (HasPermission(Acls.SendItem))
            {
                yield return "send item";
            }
            if (HasPermission(Acls.RevealPassword))
            {
                yield return "reveal password";
            }
            if (HasPermission(Acls.Import))
            {
                yield return "import";
            }
            if (HasPermission(Acls.Export))
            {
                yield return "export";
            }
            if (HasPermission(Acls.Print))
            {
                yield return "print";
            }
        }


        static class Acls
        {
            public const int Read = 0x20;
            public const int UpdateItem = 0x40;
            public const int CreateItem = 0x80;
            public const int MoveToTrash = 0x100;
            public const int EmptyTrash = 0x200;
            public const int ViewHistory = 0x400;
            public const int SendItem = 0x100000;
            public const int RevealPassword = 0x10;
            public const int Import = 0x200000;
            public const int Export = 0x400000;
            public const int Print = 0x800000;
            /// <summary>
            /// Editing, creating, trash and import rights are all absent from this set.
            /// </summary>
            public const int AllowedWhenFrozen = Read | RevealPassword | Export | Print | ViewHistory | SendItem;
        }
    }
}
