/*
 * Holds banners in an observable collection that raises change notifications.
 */
using System.Collections.ObjectModel;

namespace TalroNix.OnePassword.ObjectModel
{
	public sealed class BannerManager
	{
		public ObservableCollection<Banner> Banners { get; } = new ObservableCollection<Banner>();
	}
}
