using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
using Xunit;

[Collection("database file")]
public class GetHelpTests : DatabaseFileTests
{
    [Fact]
    public async Task TheReportCountsEachAccountsItemsRejectedByAnotherBuildAndUnsynced()
    {
        StartNewDatabase();
        using (var db = new Db("filling accounts"))
        {
            var accountRow = new AccountRow { AccountType = "B", AccountUuid = "account", UserEmail = "ann@example.com" };
            var vaultRow = new VaultRow { Uuid = "vault" };
            // Rejected by no build, by this build (496) and by another; one edited locally.
            vaultRow.Items.Add(new ItemRow { Uuid = "a" });
            vaultRow.Items.Add(new ItemRow { Uuid = "b", RejectedBuildVersion = 0 });
            vaultRow.Items.Add(new ItemRow { Uuid = "c", RejectedBuildVersion = 496 });
            vaultRow.Items.Add(new ItemRow { Uuid = "d", RejectedBuildVersion = 495, LocalEditCount = 2 });
            accountRow.Vaults.Add(vaultRow);
            db.Accounts.Add(accountRow);
            // This account has no email and must be left out: Single below finds just one account.
            db.Accounts.Add(new AccountRow { AccountType = "#Folder", AccountUuid = "folder" });
            db.SaveChanges();
        }

        await GetHelpCommand.OpenSupportAsync(null);

        var uri = The.AppHost.OpenedUri;
        Assert.StartsWith("https://support.vendor.example/?d=", uri);
        // The report is base64url JSON after ?d=; the + 3 skips those three characters.
        var report = JObject.Parse(uri.Substring(uri.IndexOf("?d=") + 3).ToBytesFromBase64UrlEncoded().ToStringFromUtf8());
        var account = (JObject)Assert.Single(report["accounts"]);
        Assert.Equal("ann@example.com", (string)account["email"]);
        // Only d counts: RejectedBuildVersion 0, 496 or none is not a rejection.
        Assert.Equal(1, (int)account["rejectedItems"]);
        // Only d has local edits, so it is the one unsynced item.
        Assert.Equal(1, (int)account["unsyncedItems"]);
    }
}
