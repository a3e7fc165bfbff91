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
    /// Starts the stand-in account server (stubs/AccountServer) on a free loopback port for one
    /// account.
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
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in new[] { FindServer(), port.ToString(), Email, Password, SecretKeyText })
            {
                startInfo.ArgumentList.Add(argument);
            }
            Process = Process.Start(startInfo);
            // The server writes its URL once it listens.
            var line = Process.StandardOutput.ReadLine();
            if (line?.StartsWith("listening on ") != true)
            {
                Process.Kill();
                throw new InvalidOperationException($"The account server did not start: {line}");
            }
            Url = line.Substring("listening on ".Length);
            // The rest of its log is read away, so that the server never waits on a full pipe.
            _ = Task.Run(() => Process.StandardOutput.ReadToEnd());
        }

        static string FindServer()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (directory != null && !Directory.Exists(Path.Combine(directory.FullName, "stubs", "AccountServer")))
            {
                directory = directory.Parent;
            }
            // The tests run from tests/bin/{configuration}/net10.0, and the server is built alike.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            return Path.Combine(directory.FullName, "stubs", "AccountServer", "bin", configuration, "net10.0", "AccountServer.dll");
        }

        public void Dispose()
        {
            Process.Kill();
            Process.Dispose();
        }
    }

    [Collection("database file")]
    public sealed class TeamSessionTests : DatabaseFileTests, IClassFixture<AccountServerFixture>
    {
        const string DeviceUuid = "testdevice0000000000000000";
        readonly AccountServerFixture Server;
        readonly TeamSession Session;
        readonly OperationHistory OperationHistory = new OperationHistory("test");

        public TeamSessionTests(AccountServerFixture server)
        {
            Server = server;
            Session = new TeamSession(server.Url, new WorkspaceAccount());
        }

        /// <summary>
        /// The steps of WorkspaceAccount.AuthorizeAsync: lookup (registering the device when the
        /// server does not know it), SRP, the session and MAC keys, verify.
        /// </summary>
        async Task<TeamSession.VerifyResponseRam> SignInAsync(string password)
        {
            var secretKey = SecretKey.TryParse(AccountServerFixture.SecretKeyText);
            var lookup = await Session.GetAuthAsync(OperationHistory, AccountServerFixture.Email, DeviceUuid, null, secretKey);
            if (lookup.Status == LookupStatus.UnknownDevice)
            {
                Assert.True(await Session.PostDeviceAsync(OperationHistory, new JObject { ["uuid"] = DeviceUuid }));
                lookup = await Session.GetAuthAsync(OperationHistory, AccountServerFixture.Email, DeviceUuid, null, secretKey);
            }
            Assert.Equal(LookupStatus.Ok, lookup.Status);
            var srp = new Srp(AccountServerFixture.Email, password, secretKey, lookup.UserAuthorization);
            var userB = await Session.PostAuthAsync(OperationHistory, new JObject { ["sessionID"] = Session.SessionId, ["userA"] = srp.A.ToHex() });
            var sessionKey = new SymmetricKey(Session.SessionId, "A256GCM", srp.GetKeyMaterial(Session.SessionId, userB));
            Session.SessionKey = sessionKey;
            Session.SessionMacKey = TalroNix.OnePassword.Cryptography.HmacSha256(sessionKey.KeyMaterial, "He never wears a Mac, in the pouring rain. Very strange.".ToBytesFromUtf8(), null);
            return await Session.PostAuthVerifyAsync(OperationHistory, secretKey, new JObject { ["uuid"] = DeviceUuid });
        }

        [Fact]
        public async Task SignInWithRightPasswordAndSecretKeyReachesASession()
        {
            // TeamSignInView stores a new account row before signing in, and the account's and
            // user's uuids once signed in.
            StartNewDatabase();
            TeamSession.VerifyResponseRam verifyResponse;
            using (var db = new Db("sign in"))
            {
                var accountRow = new AccountRow { AccountUuid = Uuid.CreateShort(), DeviceUuid = DeviceUuid, UserEmail = AccountServerFixture.Email, Server = Server.Url };
                db.Accounts.Add(accountRow);
                db.SaveChanges();

                verifyResponse = await SignInAsync(AccountServerFixture.Password);

                Assert.NotNull(verifyResponse?.AccountUuid);
                accountRow.AccountUuid = verifyResponse.AccountUuid;
                accountRow.UserUuid = verifyResponse.UserUuid;
                db.SaveChanges(false);
            }
            using (var db = new Db("reading the account"))
            {
                Assert.Equal(verifyResponse.AccountUuid, db.Accounts.Single().AccountUuid);
            }
            var overview = await Session.GetAccountOverviewAsync(OperationHistory);
            Assert.NotNull(overview);
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            Assert.Null(await SignInAsync("wrong password"));
            Assert.Null(await Session.GetAccountOverviewAsync(OperationHistory));
        }

        [Fact]
        public async Task ItemPushedComesBackFromTheServer()
        {
            Assert.NotNull(await SignInAsync(AccountServerFixture.Password));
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
        public async Task RequestWithWrongMacIsRefusedAndReported()
        {
            Assert.NotNull(await SignInAsync(AccountServerFixture.Password));
            Session.SessionMacKey = new byte[32];

            Assert.Null(await Session.GetAccountOverviewAsync(OperationHistory));
            Assert.Contains("invalid MAC", OperationHistory.ToString());
        }
    }
}
