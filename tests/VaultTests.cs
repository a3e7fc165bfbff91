using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
using Xunit;

static class TestVaults
{
    // A local vault's rows as WorkspaceData.CreateLocalVaultAsync stores them: the vault key under
    // the app key.
    public static VaultRow LocalVaultRow(long accountId, SymmetricKey vaultKey, long vaultId = 0)
    {
        var vaultRow = new VaultRow { Id = vaultId, AccountId = accountId, Uuid = Uuid.CreateShort(), Type = "L", EncAttrs = vaultKey.Encrypt(new JObject { ["name"] = "Local" }).ToString(Formatting.None) };
        vaultRow.VaultAccess.Add(new VaultAccessRow { AccountId = accountId, EncVaultKey = The.AppLock.AppKey.EncryptAsWithAppKey(vaultKey.ToJson().ToString(Formatting.None)).ToJweString() });
        return vaultRow;
    }

    // A new local vault of the program's local account, stored as WorkspaceData.CreateLocalVaultAsync stores it.
    public static async Task<VaultRow> CreateLocalVaultAsync(SymmetricKey vaultKey)
    {
        var accountId = await The.Database.GetOrCreateLocalAccountRowIdAsync();
        var vaultRow = LocalVaultRow(accountId, vaultKey);
        new Database().SendNewVault("creating local vault", vaultRow);
        return vaultRow;
    }

    // A local account's vault, opened as WorkspaceAccount.Refresh opens its rows.
    public static WorkspaceVault OpenLocal(VaultRow vaultRow)
    {
        var accountRow = new AccountRow { Id = vaultRow.AccountId, AccountType = "L" };
        accountRow.Vaults.Add(vaultRow);
        var account = new WorkspaceAccount(new WorkspaceData());
        account.Refresh(accountRow, false);
        return account.Vaults.Single();
    }
}

[Collection("database file")]
public class VaultTests : DatabaseFileTests
{
    const string Email = "ann@example.com", Password = "correct horse";

    static SymmetricKey NewKey() => new SymmetricKey(Uuid.CreateShort(), "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));

    static ItemRow NewItem(SymmetricKey vaultKey, string title) => new ItemRow
    {
        Uuid = Uuid.CreateShort(),
        CategoryUuid = "001",
        Overview = vaultKey.Encrypt(new JObject { ["title"] = title }).ToString(Formatting.None).ToBytesFromUtf8(),
        Details = vaultKey.Encrypt(new JObject { ["password"] = title + " password" }).ToString(Formatting.None).ToBytesFromUtf8(),
    };

    // A signed-in account's keyset as the server keeps it: an RSA key under a key that the key
    // derived from the password and the secret key ("mp") wraps.
    static KeysetRow NewKeyset(SecretKey secretKey)
    {
        using var rsa = RSA.Create(2048);
        var p = rsa.ExportParameters(true);
        var privateKey = new JObject { ["kty"] = "RSA", ["kid"] = "keyset", ["alg"] = "RSA-OAEP-256", ["n"] = p.Modulus.ToBase64UrlEncoded(), ["e"] = p.Exponent.ToBase64UrlEncoded(), ["d"] = p.D.ToBase64UrlEncoded(),
            ["p"] = p.P.ToBase64UrlEncoded(), ["q"] = p.Q.ToBase64UrlEncoded(), ["dp"] = p.DP.ToBase64UrlEncoded(), ["dq"] = p.DQ.ToBase64UrlEncoded(), ["qi"] = p.InverseQ.ToBase64UrlEncoded() };
        var symmetricKey = new SymmetricKey("keyset key", "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));
        var derivation = Jwe.CreateJson("PBES2g-HS256", "A256GCM", "mp", "b5+jwk+json", null, null, 1000, Cryptography.GenerateRandom(16));
        var wrapped = SymmetricKey.Create(new Jwe(derivation), Email, Password, secretKey).Encrypt(symmetricKey.ToJson());
        wrapped.Merge(derivation);
        return new KeysetRow { Uuid = "keyset", EncSymKey = wrapped.ToString(Formatting.None), EncPriKey = symmetricKey.Encrypt(privateKey).ToString(Formatting.None) };
    }

    // Moving items into a local vault, as the item list's Move command runs it: an item of a team
    // vault whose access lets it be sent is stored again under the local vault's key and trashed
    // where it was. A local vault's fixed permissions do not let its items be sent, so its item
    // stays and is left selected.
    [Fact]
    public async Task MovedItemIsStoredUnderTheTargetVaultKeyAndTrashedWhereItWas()
    {
        StartNewDatabase();
        var secretKey = SecretKey.TryParse(Security.Tests.AccountServerFixture.SecretKeyText);
        var keyset = NewKeyset(secretKey);
        var teamKey = NewKey();
        var targetKey = NewKey();
        var localKey = NewKey();
        var teamItem = NewItem(teamKey, "Team login");
        var localItem = NewItem(localKey, "Local login");
        var accountEncryption = new AccountEncryption();
        accountEncryption.Load(new[] { keyset }, Email, Password, secretKey);
        var localAccountId = await The.Database.GetOrCreateLocalAccountRowIdAsync();
        using (var db = new Db("filling"))
        {
            var teamAccount = new AccountRow { AccountUuid = Uuid.CreateShort(), UserEmail = Email, Server = "https://example.com", EncLogin = new AccountLogin(secretKey, Password).Encrypt(The.AppLock.AppKey).ToBase64() };
            teamAccount.Keysets.Add(keyset);
            var teamVault = new VaultRow { Uuid = Uuid.CreateShort(), Type = "E", EncAttrs = teamKey.Encrypt(new JObject { ["name"] = "Team" }).ToString(Formatting.None) };
            // Read, update, create, trash, view history, send and reveal.
            teamVault.VaultAccess.Add(new VaultAccessRow { Account = teamAccount, Acl = 0x1005F0, EncVaultKey = accountEncryption.EncryptSymmetricKey(teamKey) });
            teamVault.Items.Add(teamItem);
            teamAccount.Vaults.Add(teamVault);
            db.Accounts.Add(teamAccount);
            db.Vaults.Add(TestVaults.LocalVaultRow(localAccountId, targetKey));
            var localVault = TestVaults.LocalVaultRow(localAccountId, localKey);
            localVault.Items.Add(localItem);
            db.Vaults.Add(localVault);
            db.SaveChanges();
        }
        App.Current.Workspace.Accounts.Clear();
        foreach (var accountRow in new Database().GetAccountsCategoriesAndVaults())
        {
            // The keys, vaults and their permissions as signing in loads them.
            var account = new WorkspaceAccount(new WorkspaceData());
            account.Refresh(accountRow, true);
            App.Current.Workspace.Accounts.Add(account);
        }
        var target = App.Current.Workspace.Accounts.SelectMany(x => x.Vaults).Single(x => x.VaultKey.Id == targetKey.Id);
        HashSet<long> leftSelected = null;

        await new CopyItemsActivity(new[] { teamItem.Id, localItem.Id }, target, failed => leftSelected = failed, isMoving: true).RunAsync();

        Assert.Equal(new[] { localItem.Id }, leftSelected);
        using (var db = new Db("reading"))
        {
            var copy = db.Items.Single(x => x.VaultId == target.VaultId);
            Assert.Equal("Team login", (string)targetKey.DecryptToJson(new Jwe(copy.Overview))["title"]);
            Assert.Equal("Team login password", (string)targetKey.DecryptToJson(new Jwe(copy.Details))["password"]);
            Assert.Equal(1, db.Items.Single(x => x.Id == teamItem.Id).Trashed);
            Assert.Equal(0, db.Items.Single(x => x.Id == localItem.Id).Trashed);
        }
        App.Current.Workspace.Accounts.Clear();
    }

    // A file chosen in the editor's document part is encrypted under a key of its own when the
    // item is saved, and stored to be uploaded; read back as a download reads it, it decrypts with
    // the key and nonce that the item's details keep.
    [Fact]
    public async Task UploadedDocumentIsStoredAndDecryptsBackToItsBytes()
    {
        StartNewDatabase();
        var vault = TestVaults.OpenLocal(await TestVaults.CreateLocalVaultAsync(NewKey()));
        var item = new WorkspaceItem(vault, new WorkspaceCategory("006"), "document");
        var model = new ItemEditModel(new ScreenItem(item, vault.ScreenVault), new ImDecryptedItem(new JObject(), new JObject()));
        var part = new DocumentPart(model.DetailsJson, model.DocumentUploadModel);
        var file = Path.GetTempFileName();
        var bytes = Cryptography.GenerateRandom(1000);
        File.WriteAllBytes(file, bytes);

        await part.UploadFileAsync(file);
        model.Commit();
        File.Delete(file);

        var document = DocumentModel.TryCreate(item.SavedDetails["documentAttributes"] as JObject);
        var stored = await The.Database.GetDocumentContentAsync(vault.WorkspaceAccount.AccountId, vault.VaultId, vault.IsLocal, item.ItemUuid, document.Id);
        Assert.NotEqual(bytes, stored);
        Assert.Equal(bytes, document.EncryptionKey.DecryptToBytes(stored, document.Nonce));
    }
}
