// Test stand-ins for the base and the item of ItemEditModel. The program's ItemModel builds the
// item's screen from some twenty parts (HeaderPart and UrlPart among them name WPF), and its
// ScreenItem reads the workspace model (WorkspaceData runs on WPF's dispatcher). Only the members
// that ItemEditModel reads: the JSON that ItemModel takes from the decrypted item, its parts and
// password, and the item's id, vault and category; and what the item list's rules
// (WorkspaceData.DisplayList.cs) read of an item, its vault and its category.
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

    sealed class ScreenItem
    {
        public ScreenItem(WorkspaceItem item, TestScreenVault vault) { Item = item; Vault = vault; }
        readonly WorkspaceItem Item;
        public long ItemId => 1;
        public TestScreenVault Vault { get; }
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
    }

    sealed class TestScreenVault
    {
        public TestScreenVault(WorkspaceVault vault) { Vault = vault; }
        readonly WorkspaceVault Vault;
        public SymmetricKey VaultKey => Vault.VaultKey;
        public TestScreenVault Permissions => this;
        public bool CanCreateItem => true;
        public bool CanUpdateItem => true;
        public WorkspaceVault GetWorkspace() => Vault;
        public long VaultId => Vault.VaultId;
        public System.Threading.Tasks.Task<ImDecryptedItem> DecryptItemAsync(long itemId) => System.Threading.Tasks.Task.FromResult(ImDecryptedItem.Empty);
        public string TitleWithAccount => null;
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
