using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword {
	/// <summary>
	///		An item in an <see cref="OpvFolder"/>.
	/// </summary>
	internal sealed class OpvItem {
		/// <summary>
		/// Filled from one band entry by OpvFolder.ReadItems.
		/// </summary>
		public string ItemUuid;
		public string CategoryUuid;
		public string FolderUuid;

		/// <summary>
		/// Zero when the band entry has no timestamp.
		/// </summary>
		public long CreatedAt;
		public long UpdatedAt;

		/// <summary>
		///		The overview JSON for this item.
		/// </summary>
		public JObject OverviewJson;

		/// <summary>
		///		The details JSON for this item.
		/// </summary>
		public JObject DetailsJson;

		public bool IsTrashed;
		/// <summary>
		/// Already passed through Import1Pif.CorrectFavoriteIndex.
		/// </summary>
		public long FaveIndex;
		public OpvKey ItemKey;
	}
}
