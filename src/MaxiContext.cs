namespace TalroNix.OnePassword
{
    /// <summary>
    /// What the main window shows when it opens: a vault or account to select, an item to go to
    /// and its display mode. The flags that only name why the window opens
    /// (restorePreviousState, noEditMode, focusToSearch, selectAllItems) and the category of an item
    /// to add are taken as given by the callers; nothing reads them.
    /// </summary>
    internal sealed class MaxiContext
    {
        public bool BringToForeground { get; set; }
        public long? VaultId { get; set; }
        public long? AccountId { get; set; }
        public ScreenItem Item { get; set; }
        public ItemDisplayModes? ItemDisplayMode { get; set; }

        public MaxiContext()
        {
        }

        public MaxiContext(bool restorePreviousState, string addItemCategoryUuid, long? addItemVaultId, ScreenItem item, ItemDisplayModes itemDisplayMode)
            : this(restorePreviousState, addItemCategoryUuid, addItemVaultId, item, (ItemDisplayModes?)itemDisplayMode)
        {
        }

        public MaxiContext(bool noEditMode = false, string addItemCategoryUuid = null, long? addItemVaultId = null, ScreenItem itemToEdit = null, ItemDisplayModes? initialDisplayMode = null)
        {
            VaultId = addItemVaultId;
            Item = itemToEdit;
            ItemDisplayMode = initialDisplayMode;
        }

        /// <summary>
        /// Every open in this shape brings the window forward, as the tray's Open, a click on the
        /// icon, Ctrl+Alt+key and a second start ask for.
        /// </summary>
        public MaxiContext(long? selectVaultId = null, long? accountId = null, bool focusToSearch = false, bool selectAllItems = false)
        {
            BringToForeground = true;
            VaultId = selectVaultId;
            AccountId = accountId;
        }
    }
}
