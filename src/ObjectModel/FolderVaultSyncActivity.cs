using System.IO;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// Reading of the files of a vault folder.
	/// </summary>
	internal static class FolderVaultSyncActivity
	{
		/// <summary>
		/// The file's bytes; null when it is missing or can't be read.
		/// </summary>
		public static byte[] ReadFile(FileInfo file)
		{
			try
			{
				return file.Exists ? File.ReadAllBytes(file.FullName) : null;
			}
			catch (IOException)
			{
				return null;
			}
			catch (System.UnauthorizedAccessException)
			{
				return null;
			}
		}
	}
}
