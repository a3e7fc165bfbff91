/*
 * Wraps a stored item for display and editing, and works out the one web address that its browse
 * action opens. CreateAsync first loads the category named by the item's template id, then calls
 * the private constructor. The constructor picks the browse address from the overview's primary
 * URL and then from its URL list. It also keeps a compact JSON copy of the overview and a deep
 * clone of the secure contents. BrowseAsync reads the configured browse action and may copy a
 * password or user name to the clipboard before OpenExternalBrowser adds fill parameters to the
 * address and opens it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TalroNix.OnePassword.Framework;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	public sealed class ItemViewModel : ItemModel
	{
		public static async Task<ItemViewModel> CreateAsync(DisplayContext displayContext, Account account, Item item, ItemJson itemJson, ItemOverview itemOverview, JObject secureContents, VaultData vault)
		{
			// The template id may be null when itemJson is null, but the constructor then reads
			// itemJson.Uuid.
			var category = await account.LoadCategoryAsync(itemJson?.TemplateUuid);
			return new ItemViewModel(displayContext, item, category, itemJson, itemOverview, secureContents, vault);
		}

		private readonly string ItemJsonForBrain;
		private readonly Uri BrowseUri;
		private readonly string ItemUuid;

		public string Title { get; }

		private ItemViewModel(DisplayContext displayContext, Item item, Category category, ItemJson itemJson, ItemOverview overview, JObject detailsJson, VaultData vault) : base(displayContext, item, category, itemJson, overview, detailsJson, vault)
		{
			ItemUuid = itemJson.Uuid;

			string primaryUrl = overview.PrimaryUrl;
			if (!Uri.TryCreate(primaryUrl, UriKind.Absolute, out BrowseUri))
			{
				Uri.TryCreate("https://" + primaryUrl, UriKind.Absolute, out BrowseUri);
			}

			// On failure TryCreate sets BrowseUri to null, so after this loop it holds the first
			// candidate that parses, or null if none do.
			if (BrowseUri == null && overview.Urls != null)
			{
				foreach (var candidate in overview.Urls)
				{
					if (Uri.TryCreate(candidate.Url, UriKind.Absolute, out BrowseUri))
					{
						break;
					}
				}
			}

			// DeepClone keeps this serialized copy apart from any later edits to DetailsJson.
			ItemJsonForBrain = new JObject
			{
				["overview"] = overview.Json,
				["secureContents"] = DetailsJson.DeepClone()
			}.ToString(Formatting.None);

			Title = overview.Title;
		}

		public void Edit()
		{
			// Switches to edit mode only when the vault's permissions grant item updates; a
			// missing vault or vault data leaves the mode unchanged.
			if (Item.Data?.Vault.Data?.Permissions.CanUpdateItem == true)
			{
				DisplayContext.DisplayMode = ItemDisplayModes.Edit;
			}
		}

		[Obsolete("must implement this at URL level")]
		public async Task BrowseAsync()
		{
			switch (Singleton<Config>.One.BrowseButtonAction)
			{
				case "OpenExternalBrowser":
					await OpenExternalBrowser();
					break;

				case "OpenExternalBrowserAndCopyPassword":
					// The clipboard copy is skipped when no designated password is found, but the
					// browser still opens.
					string password = FindDesignatedPassword();
					if (password != null) The.AppHost.CopyToClipboard(password);
					await OpenExternalBrowser();
					break;

				case "OpenExternalBrowserAndCopyUserName":
					string userName = FindDesignatedUserName();
					if (userName != null) The.AppHost.CopyToClipboard(userName);
					await OpenExternalBrowser();
					break;

				// Any unrecognized action falls through to this case, which opens the address only
				// when one was found.
				default:
				case "OpenInternalBrowserAndFill":
					if (BrowseUri != null) await OpenExternalBrowser();
					break;
			}
		}

		private async Task OpenExternalBrowser()
		{
			var browseUri = BrowseUri;
			if (browseUri == null) return;

			if (ItemUuid != null)
			{
				var vaultData = The.ItemManager[this.ItemId].Data?.Vault.Data;
				browseUri = new Uri($"{browseUri}{(browseUri.ToString().Contains('?') ? '&' : '?')}onepasswdfill={ItemUuid}&onepasswdvault={vaultData?.VaultUuid}");
			}
			await The.AppHost.OpenUriAsync(browseUri);
		}
	}
}
