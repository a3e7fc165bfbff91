using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
using Xunit;

// The program names its vault files with Windows separators (Path.Combine(vault, @"default\profile.js"),
// EnumerateFiles(@"default\band_?.js")). On Linux such a name is one file in the vault folder, so the
// tests make the files under the very names the program asks for.
public class ImportExportTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, deleted with its contents in Dispose.
    /// </summary>
    readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// 7 is the vault id that every imported row must carry.
    /// </summary>
    readonly WorkspaceVault Vault = TestVaults.OpenLocal(TestVaults.LocalVaultRow(0, new SymmetricKey("vault", "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize)), 7));

    public ImportExportTests()
    {
        // The folder imports refresh from a pool thread, so the lists are reached under the stand-in's lock.
        lock (The.Database.Rows)
        {
            // These lists are static and shared, so each test starts from empty ones.
            The.Database.Rows.Clear();
            App.Current.Workspace.Refreshes.Clear();
        }
    }

    public void Dispose() => Directory.Delete(Folder, true);

    JObject Decrypt(byte[] jwe) => Vault.VaultKey.DecryptToJson(new Jwe(jwe));

    string Write(string name, string content)
    {
        var path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task OnePifFileImportsItsItemsBeforeTheRefresh()
    {
        const string separator = "\n***5642bee8-a5ff-11dc-8314-0800200c9a66***\n";
        var login = new JObject { ["typeName"] = "webforms.WebForm", ["title"] = "Mail", ["location"] = "https://mail.example",
            ["secureContents"] = new JObject { ["fields"] = new JArray(new JObject { ["designation"] = "username", ["name"] = "u", ["value"] = "ann" }) } };
        var note = new JObject { ["typeName"] = "securenotes.SecureNote", ["title"] = "Wifi", ["secureContents"] = new JObject { ["notesPlain"] = "Wifi\nsecond line" } };
        // The middle chunk is no item and must be skipped: only two rows come back.
        var file = Write("data.1pif", login + separator + "this line is no item" + separator + note + separator);

        await new OnePifImport().RunAsync(Vault, file);

        var rows = The.Database.Rows.OrderBy(x => x.CategoryUuid).ToList();
        // The login is category 001 and the secure note 003.
        Assert.Equal(new[] { "001", "003" }, rows.Select(x => x.CategoryUuid));
        Assert.All(rows, row => Assert.Equal(7, row.VaultId));
        var loginOverview = Decrypt(rows[0].Overview);
        Assert.Equal("Mail", loginOverview.GetString("title"));
        // The username field becomes the login's ainfo.
        Assert.Equal("ann", loginOverview.GetString("ainfo"));
        Assert.Equal("https://mail.example", loginOverview.GetString("url"));
        Assert.StartsWith("imported ", loginOverview["tags"][0].ToString());
        Assert.Equal("Wifi", Decrypt(rows[1].Overview).GetString("ainfo"));
        Assert.Equal("Wifi\nsecond line", Decrypt(rows[1].Details).GetString("notesPlain"));
        // Both rows come in one refresh, read under the Rows lock since a pool thread writes it.
        lock (The.Database.Rows) Assert.Equal(2, App.Current.Workspace.Refreshes.Single(x => x.Reason == "imported 1PIF data").Rows);
    }

    [Fact]
    public async Task OpvVaultOpensWithItsPasswordAndNotWithAnother()
    {
        var vaultPath = Path.Combine(Folder, "My.opvault");
        var salt = OpvKey.CreateSalt();
        var derived = OpvKey.CreateFromMasterPassword("master password", salt, 1000);
        byte[] masterData = Cryptography.GenerateRandom(256), overviewData = Cryptography.GenerateRandom(256);
        OpvKey masterKey = OpvKey.CreateFromSha512(masterData), overviewKey = OpvKey.CreateFromSha512(overviewData);
        Write(@"My.opvault/default\profile.js", "var profile=" + new JObject
        {
            ["salt"] = salt.ToBase64(), ["iterations"] = 1000,
            ["masterKey"] = derived.ToOpdata01(masterData).ToBase64(), ["overviewKey"] = derived.ToOpdata01(overviewData).ToBase64(),
        } + ";");
        Write(@"My.opvault/default\folders.js", "loadFolders(" + new JObject
        {
            ["F1"] = new JObject { ["uuid"] = "F1", ["overview"] = overviewKey.ToOpdata01("{\"title\":\"Work\"}").ToBase64() },
        } + ");");

        // An item key is 64 bytes under the master key, AES-CBC without padding, then HMAC-SHA256 of IV and ciphertext.
        var itemKeyData = Cryptography.GenerateRandom(64);
        var itemKey = OpvKey.CreateFromBytes(itemKeyData);
        var iv = Cryptography.GenerateRandom(16);
        using var aes = Aes.Create();
        // AES-256 takes the first 32 of the master key's bytes.
        aes.Key = masterKey.GetData().Take(32).ToArray();
        // PaddingMode.None works because 64 bytes is exactly four 16-byte blocks.
        var encryptedItemKey = iv.Concat(aes.EncryptCbc(itemKeyData, iv, PaddingMode.None)).ToArray();
        // The tag covers IV and ciphertext, 16 + 64 = 80 bytes, and appends 32 bytes, 112 in all.
        encryptedItemKey = encryptedItemKey.Concat(Cryptography.HmacSha256(masterKey.ValidationKey, encryptedItemKey)).ToArray();
        Write(@"My.opvault/default\band_A.js", "ld(" + new JObject
        {
            ["A1"] = new JObject
            {
                ["uuid"] = "A1", ["category"] = "001", ["folder"] = "F1", ["created"] = 1500000000, ["updated"] = 1500000001,
                ["o"] = overviewKey.ToOpdata01("{\"title\":\"Bank\",\"url\":\"https://bank.example\"}").ToBase64(),
                ["k"] = encryptedItemKey.ToBase64(),
                ["d"] = itemKey.ToOpdata01("{\"fields\":[{\"designation\":\"password\",\"name\":\"p\",\"value\":\"s3cret\"}]}").ToBase64(),
            },
        } + ");");

        var refused = new OpvVaultImport();
        // A wrong password must import nothing and write no row, rather than throw.
        await refused.ImportAsync(vaultPath, "wrong password", Vault);
        Assert.Equal(0, refused.Imported);
        Assert.Empty(The.Database.Rows);

        var opened = new OpvVaultImport();
        await opened.ImportAsync(vaultPath, "master password", Vault);
        Assert.Equal(1, opened.Imported);
        var row = Assert.Single(The.Database.Rows);
        // CreatedAt comes from the item's created value, not from updated.
        Assert.Equal(("001", 1500000000L), (row.CategoryUuid, row.CreatedAt));
        var overview = Decrypt(row.Overview);
        Assert.Equal("Bank", overview.GetString("title"));
        // The folder's title is the second tag.
        Assert.Equal("Work", overview["tags"][1].ToString());
        Assert.Equal("s3cret", Decrypt(row.Details)["fields"][0].Value<string>("value"));
    }

    [Fact]
    public async Task AkcVaultImportsItsItemAndTurnsTheAttachmentIntoADocument()
    {
        var vaultPath = Path.Combine(Folder, "My.agilekeychain");
        // A key entry: the key data under PBKDF2-HMAC-SHA1 of the password (AES-128-CBC after "Salted__" and
        // the salt), and the key data under itself as the validation.
        var keyData = Cryptography.GenerateRandom(1024);
        var salt = Cryptography.GenerateRandom(8);
        var derived = The.AppHost.Pbkdf2Hmac1("master password", salt, 1000);
        using var aes = Aes.Create();
        // The first 16 derived bytes are the AES-128 key and the next 16 the IV.
        aes.Key = derived.Take(16).ToArray();
        // PKCS7 pads 1024 bytes to 1040, so with "Salted__" and the 8-byte salt the entry is 1056
        // bytes.
        var encryptedKey = "Salted__"u8.ToArray().Concat(salt).Concat(aes.EncryptCbc(keyData, derived.Skip(16).ToArray())).ToArray();
        var key = new AkcKey(keyData);
        Write(@"My.agilekeychain/data\default\encryptionKeys.js", new JObject
        {
            ["list"] = new JArray(new JObject { ["data"] = encryptedKey.ToBase64(), ["validation"] = key.Encrypt(keyData).ToBase64(), ["identifier"] = "K1", ["level"] = "SL5", ["iterations"] = 1000 }),
        }.ToString());
        Write(@"My.agilekeychain/data\default\F1.1password", new JObject { ["uuid"] = "F1", ["typeName"] = "system.folder.Regular", ["title"] = "Home" }.ToString());
        Write(@"My.agilekeychain/data\default\I1.1password", new JObject
        {
            ["uuid"] = "I1", ["typeName"] = "passwords.Password", ["title"] = "Router", ["folderUuid"] = "F1", ["securityLevel"] = "SL5",
            ["encrypted"] = key.Encrypt("{\"password\":\"r0uter\"}".ToBytesFromUtf8()).ToBase64(),
        }.ToString());
        Write(@"My.agilekeychain/a\default\files/I1/AT1.def", "{\"filename\":\"manual.txt\"}");
        // Combined on Linux this is the folder a\default\files with I1 below it, the same place as
        // the .def written above.
        File.WriteAllBytes(Path.Combine(vaultPath, @"a\default\files", "I1", "AT1"), key.Encrypt("manual".ToBytesFromUtf8()));

        var import = new AkcVaultImport();
        await import.ImportAsync(vaultPath, "master password", Vault);

        // The document made from the attachment is counted along with the item: 2.
        Assert.Equal(2, import.Imported);
        // The document row is written before the item that points to it.
        var document = The.Database.Rows[0];
        var item = The.Database.Rows[1];
        // 006 is the document and 005 the password item.
        Assert.Equal(("006", "005"), (document.CategoryUuid, item.CategoryUuid));
        Assert.Equal("manual.txt", Decrypt(document.Overview).GetString("title"));
        // 6 is the length of "manual" once decrypted.
        Assert.Equal(6, Decrypt(document.Details)["documentAttributes"].Value<int>("unencryptedSize"));
        var itemOverview = Decrypt(item.Overview);
        Assert.Equal("Router", itemOverview.GetString("title"));
        Assert.Equal("Home", itemOverview["tags"][1].ToString());
        var itemDetails = Decrypt(item.Details);
        Assert.Equal("r0uter", itemDetails.GetString("password"));
        // The item's first section field holds the document's uuid, linking the two.
        Assert.Equal(document.Uuid, itemDetails.SelectToken("sections[0].fields[0].v").ToString());
    }

    /// <summary>
    /// Builds a category 001 item with one tag and one website URL; notes may be null.
    /// </summary>
    static (WorkspaceItem, OverviewRam, JObject) Item(string uuid, string title, string password, string notes)
    {
        var overview = new OverviewRam(new JObject { ["title"] = title, ["scope"] = "Always", ["tags"] = new JArray("work"),
            ["URLs"] = new JArray(new JObject { ["u"] = "https://a.example", ["l"] = "website" }) });
        var details = new JObject { ["password"] = password, ["notesPlain"] = notes };
        return (new WorkspaceItem(null, new WorkspaceCategory("001"), uuid), overview, details);
    }

    [Fact]
    public void CsvExportReadsBackAsCsv()
    {
        var file = Path.Combine(Folder, "export.csv");
        using (var writer = ExportWriter.Create(file))
        {
            var (item, overview, details) = Item("U1", "Mail, home", "say \"hi\"", "line 1\nline 2");
            // A section field's title, the user's text, becomes a column name.
            details["sections"] = JArray.Parse("[{\"name\":\"s\",\"fields\":[{\"t\":\"PIN, \\\"card\\\"\",\"v\":\"1234\"}]}]");
            writer.ExportItem(item, overview, details);
            (item, overview, details) = Item("U2", "Bank", "p,w", null);
            writer.ExportItem(item, overview, details);
        }

        // Quoted fields may hold commas, doubled quotes and line breaks.
        using var parser = new TextFieldParser(file) { HasFieldsEnclosedInQuotes = true };
        parser.SetDelimiters(",");
        var header = parser.ReadFields();
        // Zip pairs each column name with its value; both rows have as many fields as the header.
        var first = header.Zip(parser.ReadFields()).ToDictionary(x => x.First, x => x.Second);
        var second = header.Zip(parser.ReadFields()).ToDictionary(x => x.First, x => x.Second);
        // One header and two rows only: a quoted line break starts no new record.
        Assert.True(parser.EndOfData);
        Assert.Equal(("U1", "Mail, home", "say \"hi\"", "line 1\nline 2"), (first["uuid"], first["title"], first["password"], first["notesPlain"]));
        Assert.Equal(("U2", "Bank", "p,w", ""), (second["uuid"], second["title"], second["password"], second["notesPlain"]));
        Assert.Equal("https://a.example", first["urls"]);
        // A column only one item has is empty for the other.
        Assert.Equal(("1234", ""), (first["PIN, \"card\""], second["PIN, \"card\""]));
    }

    [Fact]
    public void TextExportWritesOneLinePerValueAndQuotesALineBreak()
    {
        var file = Path.Combine(Folder, "export.txt");
        using (var writer = ExportWriter.Create(file))
        {
            var (item, overview, details) = Item("U1", "Mail", "pw", "line 1\nline 2");
            writer.ExportItem(item, overview, details);
        }

        // Each value is name=value on its own line; autoSubmit is Default when the item sets none,
        // the notes' line break stays \n inside quotes, and the two empty strings end the file
        // with a line break and one blank line.
        Assert.Equal(string.Join(Environment.NewLine,
            "uuid=U1", "title=Mail", "category=001", "scope=Always", "autoSubmit=Default", "tags=work",
            "website=https://a.example", "password=pw", "notesPlain=\"line 1\nline 2\"", "", ""), File.ReadAllText(file));
    }
}
