using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace TalroNix.OnePassword
{
	/// <summary>
	/// The local database: one SQLite file at <see cref="FilePath"/>, with tables and columns named
	/// in snake_case. The InitDb migration creates them.
	/// </summary>
	public class Db : DbContext
	{
		public static string FilePath { get; set; }

		readonly bool suppressForeignKeyEnforcement;

		/// <summary>
		/// The file this context opens: <see cref="FilePath"/> unless a subclass names another.
		/// </summary>
		protected string DatabasePath { get; set; } = FilePath;

		/// <param name="purpose">Says what the context is opened for, as a reader of the call sees it.</param>
		/// <param name="suppressForeignKeyEnforcement">True for writes of rows that belong to no
		/// account, such as the shared files under account id 0.</param>
		public Db(string purpose, bool suppressForeignKeyEnforcement = false)
		{
			this.suppressForeignKeyEnforcement = suppressForeignKeyEnforcement;
		}

		public DbSet<AccountRow> Accounts { get; set; }
		public DbSet<AccountBillingRow> AccountBilling { get; set; }
		public DbSet<BrowserRow> Browsers { get; set; }
		public DbSet<CategoryRow> Categories { get; set; }
		public DbSet<ConfigRow> Config { get; set; }
		public DbSet<FileRow> Files { get; set; }
		public DbSet<ItemRow> Items { get; set; }
		public DbSet<ItemUsageRow> ItemUsage { get; set; }
		public DbSet<KeysetRow> Keysets { get; set; }
		public DbSet<VaultRow> Vaults { get; set; }

		public static bool AnyAccounts()
		{
			using (var db = new Db("checking for accounts"))
			{
				return db.Accounts.Any();
			}
		}

		/// <summary>
		/// The config rows untracked, for reading only.
		/// </summary>
		public List<ConfigRow> GetConfigRowsFast()
		{
			return Config.AsNoTracking().ToList();
		}

		/// <summary>
		/// The config rows tracked, so changes to them and their removal are saved.
		/// </summary>
		public List<ConfigRow> GetConfigRowsSlow()
		{
			return Config.ToList();
		}

		public string GetConfig(string name)
		{
			return Config.AsNoTracking().FirstOrDefault(x => x.Name == name)?.Value;
		}

		/// <summary>
		/// Stores the version in the schema_version config row.
		/// </summary>
		public void SetSchema(string version)
		{
			var row = Config.FirstOrDefault(x => x.Name == "schema_version");
			if (row == null)
			{
				row = new ConfigRow { Name = "schema_version" };
				Config.Add(row);
			}
			row.Value = version;
			SaveChanges();
		}

		/// <summary>
		/// The account's files waiting to be uploaded, tracked.
		/// </summary>
		public IQueryable<FileRow> GetUploadQueue(long accountId)
		{
			return Files.Where(x => x.AccountId == accountId && (x.FileUuid == "~upload-icon" || x.FileUuid == "~upload-document"));
		}

		/// <summary>
		/// Saves as SaveChanges() does. Nothing in the program keeps a record of workspace
		/// integrity, so the argument changes nothing.
		/// </summary>
		public int SaveChanges(bool changeWorkspaceIntegrity, bool acceptAllChangesOnSuccess = true)
		{
			return base.SaveChanges(acceptAllChangesOnSuccess);
		}

		protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
		{
			var connection = new SqliteConnectionStringBuilder
			{
				DataSource = DatabasePath,
				ForeignKeys = !suppressForeignKeyEnforcement,
			};
			optionsBuilder.UseSqlite(connection.ToString());
		}

		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			modelBuilder.Entity<AccountRow>().ToTable("accounts");
			modelBuilder.Entity<AccountRow>().HasIndex(x => x.AccountUuid).IsUnique();

			modelBuilder.Entity<AccountBillingRow>().ToTable("account_billing");

			modelBuilder.Entity<BrowserRow>().ToTable("browsers");
			modelBuilder.Entity<BrowserRow>().HasIndex(x => x.ExtUuid).IsUnique();

			modelBuilder.Entity<CategoryRow>().ToTable("categories");
			modelBuilder.Entity<CategoryRow>().HasIndex(x => new { x.AccountId, x.Uuid }).IsUnique();
			modelBuilder.Entity<AccountRow>().HasMany(x => x.Categories).WithOne().HasForeignKey(x => x.AccountId);

			modelBuilder.Entity<ConfigRow>().ToTable("config");
			modelBuilder.Entity<ConfigRow>().HasKey(x => x.Name);

			// Shared files use account id 0, which no account has; they are written with foreign
			// keys off.
			modelBuilder.Entity<FileRow>().ToTable("files");
			modelBuilder.Entity<FileRow>().HasOne<AccountRow>().WithMany().HasForeignKey(x => x.AccountId);

			modelBuilder.Entity<ItemRow>().ToTable("items");
			modelBuilder.Entity<ItemRow>().HasIndex(x => new { x.VaultId, x.Uuid }).IsUnique();

			modelBuilder.Entity<ItemTagRow>().ToTable("item_tags");
			modelBuilder.Entity<ItemTagRow>().HasKey(x => new { x.TagId, x.ItemId });
			modelBuilder.Entity<ItemTagRow>().HasOne<ItemRow>().WithMany().HasForeignKey(x => x.ItemId);
			modelBuilder.Entity<TagRow>().HasMany(x => x.ItemTags).WithOne().HasForeignKey(x => x.TagId);

			modelBuilder.Entity<ItemUsageRow>().ToTable("item_usage");
			modelBuilder.Entity<ItemUsageRow>().HasKey(x => new { x.AccountId, x.VaultUuid, x.ItemUuid });

			modelBuilder.Entity<KeysetRow>().ToTable("keysets");
			modelBuilder.Entity<AccountRow>().HasMany(x => x.Keysets).WithOne().HasForeignKey(x => x.AccountId);

			modelBuilder.Entity<TagRow>().ToTable("tags");
			modelBuilder.Entity<UserOverviewRow>().ToTable("user_overview");
			modelBuilder.Entity<UserPersonalKeyRow>().ToTable("user_personal_keys");
			modelBuilder.Entity<VaultAccessRow>().ToTable("vault_access");

			modelBuilder.Entity<VaultRow>().ToTable("vaults");
			modelBuilder.Entity<VaultRow>().HasIndex(x => new { x.AccountId, x.Uuid }).IsUnique();

			// Every column is named in snake_case after its property: AccountId is account_id.
			foreach (var entityType in modelBuilder.Model.GetEntityTypes())
			{
				foreach (var property in entityType.GetProperties())
				{
					property.SetColumnName(JsonNamingPolicy.SnakeCaseLower.ConvertName(property.Name));
				}
			}
		}
	}
}
