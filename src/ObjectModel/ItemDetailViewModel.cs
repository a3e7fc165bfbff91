/*
 * Builds the detail view model for a single item. The async factory first loads the item's
 * category and then calls the private constructor. That constructor works out a browsable address,
 * stores a compact JSON snapshot of the overview and secure contents, and keeps the title.
 * BrowseAsync later opens that address in the external browser, adding item and vault identifiers
 * to its query string.
 */
using TalroNix.OnePassword.Rams;
using TalroNix.OnePassword.UI.ViewModels;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel
{
    internal sealed class ItemDetailViewModel : ItemModel
    {
        private readonly string ItemJsonForBrain;
        private readonly Uri BrowseUri;
        private readonly string ItemUuid;

        public string Title { get; }

        /// <summary>
        /// The category is loaded here because a constructor cannot await it; callers must use this
        /// method, since the constructor is private.
        /// </summary>
        public static async Task<ItemDetailViewModel> CreateAsync(AccountVaultScope scope, Account account, Item item, ItemJson itemJson, ItemOverview itemOverview, JObject secureContents, VaultData vault)
        {
            var category = await account.LoadCategoryAsync(itemJson?.TemplateUuid);
            return new ItemDetailViewModel(scope, item, category, itemJson, itemOverview, secureContents, vault);
        }

        [Obsolete("must implement this at URL level")]
        public async Task BrowseAsync() => await OpenExternalBrowser();

        private ItemDetailViewModel(AccountVaultScope scope, Item item, Category category, ItemJson itemJson, ItemOverview overview, JObject detailsJson, VaultData vault)
            : base(scope, item, category, itemJson, overview, detailsJson, vault)
        {
            //
            // BrowseUri
            //
            ItemUuid = itemJson.Uuid;
            var url = overview.PrimaryUrl;
            if (!Uri.TryCreate(url, UriKind.Absolute, out BrowseUri))
            {
                var tryAgain = "https://" + url;
                Uri.TryCreate(tryAgain, UriKind.Absolute, out BrowseUri);
            }

            if (BrowseUri is null && overview.Urls != null)
            {
                // This is reached only when both attempts failed; each failed TryCreate writes
                // null into BrowseUri, and the loop stops at the first absolute URL so that one is
                // kept.
                foreach (UrlRam urlRam in overview.Urls)
                {
                    if (Uri.TryCreate(urlRam.Url, UriKind.Absolute, out BrowseUri))
                    {
                        break;
                    }
                }
            }

            //
            // ItemJsonForBrain
            //
            var itemJsonForBrain = new JObject
            {
                ["overview"] = overview.Json,
                ["secureContents"] = DetailsJson.DeepClone(),
            };
            // The JSON is serialized once, here, so later changes to the details object do not
            // show up in this string.
            ItemJsonForBrain = itemJsonForBrain.ToString(Newtonsoft.Json.Formatting.None);

            //
            // Title
            //
            Title = overview.Title;
        }

        private async Task OpenExternalBrowser()
        {
            var browseUri = BrowseUri;
            // Returns without doing anything when none of the candidate URLs parsed.
            if (browseUri is null) return;

            if (ItemUuid != null)
            {
                var item = The.ItemManager[ItemId];
                var vaultData = item.Data?.Vault.Data;
                browseUri = new Uri($"{BrowseUri}{(BrowseUri.ToString().Contains('?') ? '&' : '?')}onepasswdfill={ItemUuid}&onepasswdvault={vaultData?.VaultUuid}");
            }

            await The.AppHost.OpenUriAsync(browseUri);
        }
    }
}
