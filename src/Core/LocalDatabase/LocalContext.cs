using Microsoft.EntityFrameworkCore;

namespace TalroNix.OnePassword.Core.LocalDatabase
{
	/// <summary>
	/// A context of the local database: the same file, tables and rows as <see cref="Db"/>,
	/// with the vault_access rows besides.
	/// </summary>
	public class LocalContext : Db
	{
		public LocalContext()
			: base("local context")
		{
		}

		/// <summary>
		/// Opens the database file at the given path instead of <see cref="Db.FilePath"/>.
		/// </summary>
		public LocalContext(string databasePath)
			: this()
		{
			DatabasePath = databasePath;
		}

		/// <summary>
		/// The vault_access rows, which Db reaches through its vaults.
		/// </summary>
		public DbSet<VaultAccessRow> VaultAccess { get; set; }
	}
}
