using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TalroNix.OnePassword;
using Xunit;

/// <summary>
/// A new database file for each test. Db.FilePath is static, so the classes that set it are in one
/// collection, and no two of their tests run at once.
/// </summary>
public abstract class DatabaseFileTests : IDisposable
{
    // App.LatestSchema; App is WPF and stays out of the tests.
    protected const string LatestSchema = "11.3";

    protected DatabaseFileTests()
    {
        // A new GUID per test keeps the files apart; format N gives 32 hex digits with no dashes.
        Db.FilePath = Path.Combine(Path.GetTempPath(), "security-db-" + Guid.NewGuid().ToString("N") + ".sqlite");
    }

    public void Dispose()
    {
        // Pooled connections keep the file open, so the pools are cleared before File.Delete,
        // notably on Windows.
        SqliteConnection.ClearAllPools();
        File.Delete(Db.FilePath);
    }

    // What App.StartDatabase does with a new file. It is not called: it is a member of the WPF
    // App (App.xaml.cs, an Application with its windows and timers), which does not build here,
    // and no linkable file holds its steps.
    protected static void StartNewDatabase()
    {
        using (var db = new Db("starting database"))
        {
            db.Database.Migrate();
            // The version is recorded after Migrate, for the newest schema.
            db.SetSchema(LatestSchema);
        }
    }
}

[Collection("database file")]
public class DbTests : DatabaseFileTests
{
    static async Task<long> CreateLocalVaultAsync() => (await TestVaults.CreateLocalVaultAsync(new SymmetricKey("vault", "A256GCM", new byte[SymmetricKey.KeySize]))).Id;

    static List<ItemRow> ReadItems()
    {
        // Single fails the test unless there is exactly one account and one vault; ordering by
        // Uuid keeps the indexes stable.
        return new Database().GetAccountsCategoriesAndVaults().Single().Vaults.Single().Items.OrderBy(x => x.Uuid).ToList();
    }

    static List<string> ReadSchema()
    {
        using (var db = new Db("reading schema"))
        {
            // Ordered by name so two reads of an unchanged schema compare equal; entries with no
            // sql, such as automatic indexes, are left out.
            return db.Database.SqlQueryRaw<string>("SELECT sql AS Value FROM sqlite_master WHERE sql IS NOT NULL ORDER BY name").ToList();
        }
    }

    [Fact]
    public void ASecondMigrateChangesNothing()
    {
        StartNewDatabase();
        var schema = ReadSchema();

        using (var db = new Db("starting database again"))
        {
            // On an up-to-date file this must add nothing and keep the recorded version.
            db.Database.Migrate();
            Assert.Equal(LatestSchema, db.GetConfig("schema_version"));
        }

        Assert.Equal(schema, ReadSchema());
    }

    [Fact]
    public void AFileUnderAccountZeroIsStoredOnlyWithForeignKeysOff()
    {
        StartNewDatabase();

        using (var db = new Db("saving a rich icon"))
        {
            db.Files.Add(new FileRow { AccountId = 0L, VaultId = 0L, ItemUuid = "~richicon", FileUuid = "icon" });
            // No account row has Id 0, so with foreign keys enforced the save throws.
            Assert.Throws<DbUpdateException>(() => db.SaveChanges());
        }

        // The same row saves when the context is opened with true, which the test's name ties to
        // foreign keys being off.
        using (var db = new Db("saving a rich icon", true))
        {
            db.Files.Add(new FileRow { AccountId = 0L, VaultId = 0L, ItemUuid = "~richicon", FileUuid = "icon" });
            Assert.Equal(1, db.SaveChanges());
        }
    }

    [Fact]
    public void RemovingAnAccountRemovesItsVaultsItemsAndFiles()
    {
        StartNewDatabase();

        using (var db = new Db("adding an account"))
        {
            var accountRow = new AccountRow { AccountType = "L", AccountUuid = "account" };
            var vaultRow = new VaultRow { Uuid = "vault", ShowInAllVaults = true };
            vaultRow.Items.Add(new ItemRow { Uuid = "item" });
            accountRow.Vaults.Add(vaultRow);
            db.Accounts.Add(accountRow);
            // Saved first so that accountRow.Id is assigned before the file row refers to it.
            db.SaveChanges();
            db.Files.Add(new FileRow { AccountId = accountRow.Id, ItemUuid = "~avatars", FileUuid = "avatar" });
            db.SaveChanges();
        }

        // Removed and saved as TeamSignInView removes an account row.
        using (var db = new Db("removing the account"))
        {
            db.Accounts.Remove(db.Accounts.Single());
            // Only the account is loaded, so its vaults, items and files can go only by cascades
            // in the database schema.
            db.SaveChanges(false);
        }

        using (var db = new Db("counting rows"))
        {
            Assert.Empty(db.Vaults);
            Assert.Empty(db.Items);
            Assert.Empty(db.Files);
        }
    }

    [Fact]
    public async Task ALocalAccountAndANewVaultAreCreated()
    {
        StartNewDatabase();
        var vaultId = await CreateLocalVaultAsync();

        // A second call finds the local account rather than adding one.
        var accountId = await The.Database.GetOrCreateLocalAccountRowIdAsync();

        var account = Assert.Single(new Database().GetAccountsCategoriesAndVaults());
        Assert.Equal(accountId, account.Id);
        Assert.Equal("L", account.AccountType);
        Assert.Equal("A", Assert.Single(account.AccountBilling).Status);
        var vault = Assert.Single(account.Vaults);
        Assert.Equal(vaultId, vault.Id);
        Assert.Single(vault.VaultAccess);
    }

    [Fact]
    public async Task ImportedItemsAreReadBackTrashedAndRestored()
    {
        StartNewDatabase();
        var vaultId = await CreateLocalVaultAsync();

        // Row a carries VaultId 99 and Scope Never; it still lands in vaultId, and its Scope reads
        // back empty.
        var count = await ((IDatabase)new DatabaseThread()).ImportItemsAsync("importing", vaultId, new[]
        {
            new ItemRow { Uuid = "a", CategoryUuid = "001", Overview = new byte[] { 1 }, Details = new byte[] { 2 }, Scope = "Never", VaultId = 99 },
            new ItemRow { Uuid = "b", CategoryUuid = "003", Overview = new byte[] { 3 }, Details = new byte[] { 4 } },
        });

        Assert.Equal(2, count);
        var items = ReadItems();
        Assert.Equal(new[] { "a", "b" }, items.Select(x => x.Uuid));
        Assert.Equal(new byte[] { 2 }, items[0].Details);
        Assert.Equal("", items[0].Scope);

        var database = new Database();
        // Trashing also raises LocalEditCount from 0 to 1.
        database.UpdateTrashedFlag(new[] { items[0].Id }, 1, 100);
        items = ReadItems();
        Assert.Equal(new[] { 1L, 0L }, items.Select(x => x.Trashed));
        Assert.Equal(1, items[0].LocalEditCount);

        // Restoring sets Trashed back to 0 and UpdatedAt to the given time, 200.
        database.UpdateTrashedFlag(new[] { items[0].Id }, 0, 200);
        items = ReadItems();
        Assert.Equal(0, items[0].Trashed);
        Assert.Equal(200, items[0].UpdatedAt);
    }

    // A downloaded document is cached as ItemModel caches it; the read finds it and it is stored once.
    [Fact]
    public async Task ADownloadedDocumentIsCachedInOneRow()
    {
        StartNewDatabase();
        var accountId = await The.Database.GetOrCreateLocalAccountRowIdAsync();
        IDatabase database = new DatabaseThread();

        database.PostDocumentContent(accountId, 5, false, "item", "file", new byte[] { 1, 2 }, 10);

        Assert.Equal(new byte[] { 1, 2 }, await database.GetDocumentContentAsync(accountId, 5, false, "item", "file"));
        using (var db = new Db("counting files"))
        {
            Assert.Single(db.Files);
        }
    }

    [Fact]
    public async Task ItemUsageIsCountedPerItem()
    {
        StartNewDatabase();
        var accountId = await The.Database.GetOrCreateLocalAccountRowIdAsync();

        var database = new Database();
        // Counts are kept per item uuid: two calls give item a counter of 2 and last version 2,
        // while other counts 1.
        database.UpdateItemUsage(accountId, "vault", "item", 1);
        database.UpdateItemUsage(accountId, "vault", "item", 2);
        database.UpdateItemUsage(accountId, "vault", "other", 1);

        using (var db = new Db("reading usage"))
        {
            var row = db.ItemUsage.Single(x => x.ItemUuid == "item");
            Assert.Equal(2, row.UsageCounter);
            Assert.Equal(2, row.LastVersion);
            Assert.Equal(1, db.ItemUsage.Single(x => x.ItemUuid == "other").UsageCounter);
        }
    }
}
