using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TalroNix.OnePassword;
using Xunit;

public class DbTests : IDisposable
{
    // App.LatestSchema; App is WPF and stays out of the tests.
    const string LatestSchema = "11.3";

    public DbTests()
    {
        Db.FilePath = Path.Combine(Path.GetTempPath(), "security-db-" + Guid.NewGuid().ToString("N") + ".sqlite");
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(Db.FilePath);
    }

    // What App.StartDatabase does with a new file.
    static void StartNewDatabase()
    {
        using (var db = new Db("starting database"))
        {
            db.Database.Migrate();
            db.SetSchema(LatestSchema);
        }
    }

    static List<string> ReadSchema()
    {
        using (var db = new Db("reading schema"))
        {
            return db.Database.SqlQueryRaw<string>("SELECT sql AS Value FROM sqlite_master WHERE sql IS NOT NULL ORDER BY name").ToList();
        }
    }

    [Fact]
    public void ANewFileMigratesAndHoldsTheSchemaVersion()
    {
        StartNewDatabase();

        using (var db = new Db("reading config"))
        {
            Assert.Contains(db.GetConfigRowsFast(), x => x.Name == "schema_version" && x.Value == LatestSchema);
            Assert.False(Db.AnyAccounts());
        }
    }

    [Fact]
    public void ASecondMigrateChangesNothing()
    {
        StartNewDatabase();
        var schema = ReadSchema();

        using (var db = new Db("starting database again"))
        {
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
            Assert.Throws<DbUpdateException>(() => db.SaveChanges());
        }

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
            db.SaveChanges();
            db.Files.Add(new FileRow { AccountId = accountRow.Id, ItemUuid = "~avatars", FileUuid = "avatar" });
            db.SaveChanges();
        }

        using (var db = new Db("removing the account"))
        {
            db.Accounts.Remove(db.Accounts.Single());
            db.SaveChanges();
        }

        using (var db = new Db("counting rows"))
        {
            Assert.Empty(db.Vaults);
            Assert.Empty(db.Items);
            Assert.Empty(db.Files);
        }
    }
}
