/*
 * Opens an item's site in the browser, using the primary URL or else the first overview URL that
 * parses, with the item and vault ids added to the query.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace TalroNix.OnePassword
{
	internal sealed class ItemViewModel : ItemModel
	{
		public ItemViewModel(ScreenItem item, ImDecryptedItem decryptedItem) : base(item, decryptedItem)
		{
		}

		public async Task OpenExternalBrowserAsync()
		{
			var ovr = new OverviewRam(OverviewJson);
			var uri = AsHttpUri(ovr.PrimaryUrl) ?? ovr.Urls.Select(x => AsHttpUri(x.Url)).FirstOrDefault(x => x != null);

			if (uri != null)
			{
				// Uses '&' when the URI already contains '?', otherwise '?' starts the query.
				uri = new Uri($"{uri}{(uri.ToString().Contains('?') ? '&' : '?')}onepasswdfill={Item.ItemUuid}&onepasswdvault={Item.Vault.VaultUuid}");
				await The.AppHost.OpenUriAsync(uri);
			}
		}

		internal static Uri AsHttpUri(string url)
		{
			Uri result;
			if (!Uri.TryCreate(url, UriKind.Absolute, out result))
			{
				// A scheme-less value such as "example.com" is retried with an https prefix, and
				// the result stays null if both attempts fail.
				Uri.TryCreate("https://" + url, UriKind.Absolute, out result);
			}
			return result;
		}
	}
}
