using Microsoft.EntityFrameworkCore;

namespace TalroNix.OnePassword.Core.LocalDatabase
{
	/// <summary>
	/// The other version's name for the local database: the same file, tables and rows as
	/// <see cref="Db"/>.
	/// </summary>
	public class LocalContext : Db
	{
		public LocalContext()
			: base("the other version's local context")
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
