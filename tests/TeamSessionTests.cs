using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Starts a stand-in server of stubs/ on a free loopback port and reads the URL that it writes
    /// once it listens.
    /// </summary>
    static class StubServer
    {
        public static Process Start(string name, out string url, params string[] arguments)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in new[] { Find(name), port.ToString() }.Concat(arguments))
            {
                startInfo.ArgumentList.Add(argument);
            }
            var process = Process.Start(startInfo);
            var line = process.StandardOutput.ReadLine();
            if (line?.StartsWith("listening on ") != true)
            {
                process.Kill();
                throw new InvalidOperationException($"{name} did not start: {line}");
            }
            url = line.Substring("listening on ".Length);
            // The rest of its log is read away, so that the server never waits on a full pipe.
            _ = Task.Run(() => process.StandardOutput.ReadToEnd());
            return process;
        }

        static string Find(string name)
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (directory != null && !Directory.Exists(Path.Combine(directory.FullName, "stubs", name)))
            {
                directory = directory.Parent;
            }
            // The tests run from tests/bin/{configuration}/net10.0, and the servers are built alike.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            return Path.Combine(directory.FullName, "stubs", name, "bin", configuration, "net10.0", name + ".dll");
        }
    }

    /// <summary>
    /// Starts the stand-in account server (stubs/AccountServer) for one account.
    /// </summary>
    public sealed class AccountServerFixture : IDisposable
    {
        public const string Email = "ann@example.com";
        public const string Password = "correct horse battery staple";
        public const string SecretKeyText = "A3-ABCDEF-GHJKLM-NPQRS-TVWXY-Z2345-6789A";

        readonly Process Process;
        public string Url { get; }

        public AccountServerFixture()
        {
            Process = StubServer.Start("AccountServer", out var url, Email, Password, SecretKeyText);
            Url = url;
        }

        public void Dispose()
        {
            Process.Kill();
            Process.Dispose();
        }
    }

    // A sync takes the app online, so these tests run apart from the others, as the update
    // check does.
    [Collection("online")]
    public sealed class TeamSessionTests : DatabaseFileTests, IClassFixture<AccountServerFixture>
    {
        readonly AccountServerFixture Server;
        WorkspaceAccount Account;
        TeamSession Session => Account.Session;
        readonly OperationHistory OperationHistory = new OperationHistory("test");

        public TeamSessionTests(AccountServerFixture server)
        {
            Server = server;
        }

        /// <summary>
        /// Signs in as TeamSignInView does (it needs WPF): it stores a new account row holding the
        /// login encrypted with the app key, refreshes a WorkspaceAccount from the row and calls
        /// its AuthorizeAsync, then stores the account's and user's uuids once signed in.
        /// </summary>
        async Task<WorkspaceAccount.AuthorizeResult> SignInAsync(string password)
        {
            StartNewDatabase();
            using (var db = new Db("attempting to sign in to account"))
            {
                var login = new AccountLogin(SecretKey.TryParse(AccountServerFixture.SecretKeyText), password);
                var accountRow = new AccountRow { AccountUuid = Uuid.CreateShort(), AccountType = "", AccountState = "", DeviceUuid = Uuid.CreateShort(), UserEmail = AccountServerFixture.Email, Server = Server.Url, EncLogin = login.Encrypt(The.AppLock.AppKey).ToBase64() };
                accountRow.AccountBilling.Add(new AccountBillingRow { Status = "" });
                db.Accounts.Add(accountRow);
                db.SaveChanges();

                Account = new WorkspaceAccount(new WorkspaceData());
                Account.Refresh(accountRow, false);
                var authorizeResult = await Account.AuthorizeAsync();
                if (authorizeResult.IsSuccess)
                {
                    accountRow.AccountUuid = authorizeResult.AccountUuid;
                    accountRow.UserUuid = authorizeResult.UserUuid;
                    db.SaveChanges(false);
                }
                return authorizeResult;
            }
        }

        [Fact]
        public async Task SignInWithRightPasswordAndSecretKeyReachesASession()
        {
            var authorizeResult = await SignInAsync(AccountServerFixture.Password);

            Assert.True(authorizeResult.IsSuccess);
            using (var db = new Db("reading the account"))
            {
                Assert.Equal(authorizeResult.AccountUuid, db.Accounts.Single().AccountUuid);
            }
            var overview = await Session.GetAccountOverviewAsync(OperationHistory);
            Assert.NotNull(overview);
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            var result = await SignInAsync("wrong password");
            Assert.True(result.IsVerifyFailed);
            Assert.False(result.IsSuccess);
            Assert.Null(await Session.GetAccountOverviewAsync(OperationHistory));
        }

        [Fact]
        public async Task ItemPushedComesBackFromTheServer()
        {
            Assert.True((await SignInAsync(AccountServerFixture.Password)).IsSuccess);
            var vaultUuid = Guid.NewGuid().ToString("N");
            var overview = new JObject { ["kid"] = "vaultkey", ["enc"] = "A256GCM", ["cty"] = "b5+jwk+json", ["iv"] = "AAAAAAAAAAAAAAAA", ["data"] = "b3ZlcnZpZXc" };
            var item = new JObject
            {
                ["itemVersion"] = 0,
                ["encOverview"] = overview,
                ["encDetails"] = overview,
                ["faveIndex"] = 0,
                ["trashed"] = "N",
                ["uuid"] = "item1",
                ["templateUuid"] = "001",
                ["createdAt"] = DateTimeOffset.FromUnixTimeSeconds(1700000000),
                ["updatedAt"] = DateTimeOffset.FromUnixTimeSeconds(1700000100),
            };

            var response = await Session.PatchVaultItemsAsync(OperationHistory, vaultUuid, 0, new[] { item });
            var items = await Session.GetItemsAsync(OperationHistory, vaultUuid, 0);

            Assert.True(response.IsSuccess);
            Assert.Equal(1, response.UpdatedItemVersions["item1"]);
            var pulled = Assert.Single(items.Items);
            Assert.Equal("item1", pulled.Uuid);
            Assert.Equal(1, pulled.ItemVersion);
            Assert.Equal(1700000100, pulled.UpdatedAt);
            Assert.Equal(new Jwe(overview).ToJweString(), pulled.EncryptedOverview.ToJweString());
        }

        [Fact]
        public async Task RequestWithWrongMacIsRefusedReportedAndSignedInAgain()
        {
            Assert.True((await SignInAsync(AccountServerFixture.Password)).IsSuccess);
            Session.SessionMacKey = new byte[32];

            // The refused GET makes the account sign in again, with new session keys, and is
            // sent once more.
            Assert.NotNull(await Session.GetAccountOverviewAsync(OperationHistory));
            Assert.Contains("invalid MAC", OperationHistory.ToString());
        }

        // The keysets' version moved on the server: the sync fetches them again and updates the
        // rows it stored the first time, adding none.
        [Fact]
        public async Task KeysetsFetchedAgainUpdateTheirRows()
        {
            Assert.True((await SignInAsync(AccountServerFixture.Password)).IsSuccess);
            App.Current.IsNetworkAvailable = true;
            try
            {
                Account.StartSync();
                await Account.WorkspaceData.SlowWork();
                using (var db = new Db("moving the keysets' version"))
                {
                    Assert.Single(db.Keysets);
                    db.Accounts.Single().UserKeysetVersion = 0;
                    db.SaveChanges();
                }

                Account.StartSync();
                await Account.WorkspaceData.SlowWork();

                using (var db = new Db("reading the keysets"))
                {
                    Assert.Single(db.Keysets);
                }
            }
            finally
            {
                App.Current.IsNetworkAvailable = false;
            }
        }
    }
}
