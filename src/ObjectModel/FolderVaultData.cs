namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// The data of a vault kept in a folder on disk (OPV or AKC) rather than on a
	/// server.
	/// </summary>
	internal abstract class FolderVaultData : VaultData
	{
		protected FolderVaultData(VaultRow row)
			: base(row)
		{
		}
	}
}
