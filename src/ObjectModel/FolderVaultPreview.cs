using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// A vault folder on disk (OPV or AKC) before it is opened: where it is, and
	/// what its preview read of it.
	/// </summary>
	internal abstract class FolderVaultPreview
	{
		public long AccountId { get; }
		public string Path { get; }
		public string DisplayPath { get; }

		/// <summary>
		/// The folder's name without its extension, which the vault is named after.
		/// </summary>
		public string Title { get; }

		public byte[] IconBytes { get; protected set; }

		protected FolderVaultPreview(long accountId, string path, string displayPath)
		{
			AccountId = accountId;
			Path = path;
			DisplayPath = displayPath;
			Title = System.IO.Path.GetFileNameWithoutExtension(path?.TrimEnd('\\', '/'));
		}

		/// <summary>
		/// Reads the keys and icon of the folder.
		/// </summary>
		public abstract Task LoadPreviewAsync();

		/// <summary>
		/// Adds the vault to the database when the password opens it; its row id, or null.
		/// </summary>
		public abstract long? TryCreate(string password, OpvKey appKey);
	}
}
