// Test stand-ins for the base and the item of ItemEditModel. The program's ItemModel builds the
// item's screen from some twenty parts (HeaderPart and UrlPart among them name WPF), and its
// ScreenItem reads the workspace model (WorkspaceData runs on WPF's dispatcher). Only the members
// that ItemEditModel reads: the JSON that ItemModel takes from the decrypted item, its parts and
// password, and the item's id, vault and category; what the item list's rules
// (WorkspaceData.DisplayList.cs) read of an item, its vault and its category; and the screen
// vault that WorkspaceVault makes (ScreenModel.cs holds it with ScreenItem).
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    abstract class ItemModel
    {
        protected ItemModel(ScreenItem item, ImDecryptedItem decryptedItem)
        {
            Item = item;
            OverviewJson = decryptedItem.OverviewJson;
            DetailsJson = decryptedItem.DetailsJson;
        }

        public ScreenItem Item { get; }
        public JObject OverviewJson { get; }
        public JObject DetailsJson { get; }
        public ObservableCollection<Part> Parts { get; } = new ObservableCollection<Part>();
        protected IPassword PasswordValue;
        protected string OriginalPasswordValue;

        // What a browser session's automatic save compares (it finds no items here).
        public static string FindDesignatedUserName(JObject detailsJson) => null;
        public static string FindDesignatedPassword(JObject detailsJson) => null;
    }

    sealed class ScreenItem : IRefresh
    {
        public ScreenItem(WorkspaceItem item, ScreenVault vault) { Item = item; Vault = vault; }
        readonly WorkspaceItem Item;
        public long ItemId => 1;
        public ScreenVault Vault { get; }
        public ScreenCategory Category => new ScreenCategory { Category = Item.WorkspaceCategory };
        public WorkspaceItem GetWorkspace() => Item;
        public string ItemUuid => Item.ItemUuid;
        public void RegisterUsage() { }

        public string Title { get; set; }
        public long CreatedAt { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsTrashed { get; set; }
        public bool IsChanged { get; set; }
        public bool IsRefused { get; set; }
        public bool IsFavorite { get; set; }
        public Watchtower.Message WatchtowerMessage { get; set; }
        public string[] Tags { get; set; }
        public System.Collections.Generic.List<ItemUrl> Urls { get; set; }
        void IRefresh.Refresh() { }
    }

    sealed class ScreenVault
    {
        public ScreenVault(WorkspaceVault vault) { Vault = vault; }
        readonly WorkspaceVault Vault;
        public SymmetricKey VaultKey => Vault.VaultKey;
        public ScreenVault Permissions => this;
        public bool CanCreateItem => true;
        public bool CanUpdateItem => true;
        public WorkspaceVault GetWorkspace() => Vault;
        public long VaultId => Vault.VaultId;
        public System.Threading.Tasks.Task<ImDecryptedItem> DecryptItemAsync(long itemId) => System.Threading.Tasks.Task.FromResult(ImDecryptedItem.Empty);
        public string TitleWithAccount => null;

        // What a copy decrypts its source items with: the program's takes the key that the screen
        // copied from the workspace vault.
        public ImDecryptedItem DecryptItemRow(ItemRow itemRow) => itemRow != null && VaultKey != null ? new ImDecryptedItem(VaultKey.DecryptToJson(new Jwe(itemRow.Overview)), VaultKey.DecryptToJson(new Jwe(itemRow.Details))) : ImDecryptedItem.Empty;
        public void RefreshVaultImage() { }
    }

    sealed class ScreenCategory
    {
        public WorkspaceCategory Category;
        public string SingularName => "Login";
        public string PluralName => "Logins";
        public string CategoryUuid => Category.CategoryUuid;
        public WorkspaceCategory GetWorkspace() => Category;
    }

    // What the section fields read of the link list (WorkspaceLink.cs needs the sidebar's screen).
    static class WorkspaceLink
    {
        public static string GetCategoryGlyphForLightBackground(string categoryUuid) => "~";
    }

    // A menu field's choice; the program's sits in BannerManager.cs, which needs WPF.
    sealed class CodeTitle
    {
        public CodeTitle(string code, string title) { Code = code; Title = title; }
        public string Code { get; }
        public string Title { get; }
    }
}
