using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
using Xunit;

/// <summary>
/// Tests in the same xUnit collection run one after another, so this class never shares the
/// database file with another test in that collection running at the same time.
/// </summary>
[Collection("database file")]
public class BrowserTests : DatabaseFileTests
{
    // Pairs over a named pipe as the extension does, with the session that the listener hands an
    // approved pipe to (its checks of the caller need Windows), on a real database.
    [Fact]
    public void AnExtensionPairsAndTalksEncrypted()
    {
        StartNewDatabase();

        using var browser = Connect();
        // One deadline covers every read below. A missing reply throws after 30 seconds instead of
        // hanging the test.
        var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;
        Write(browser, "hello", new JObject { ["version"] = "4", ["capabilities"] = new JArray("auth-sma-hmac256", "aead-cbchmac-256"), ["extId"] = "ext" });
        var authNew = Read(browser, timeout);
        Assert.Equal("authNew", (string)authNew["action"]);
        // The extension is not paired yet, so it is answered with authNew, and that payload
        // carries no code.
        Assert.Null(authNew["payload"]["code"]);

        // These 32 random bytes are the shared secret that authRegister hands to the app.
        var secret = Cryptography.GenerateRandom(32);
        Write(browser, "authRegister", new JObject { ["extId"] = "ext", ["method"] = "auth-sma-hmac256", ["secret"] = secret.ToBase64UrlEncoded() });
        Assert.Equal("authRegistered", (string)Read(browser, timeout)["action"]);

        // The app answers cc with its own cs. M3 is HMAC-SHA256 under the secret of SHA-256 over
        // cs and cc; recomputing it here checks that the app holds the secret.
        var cc = Cryptography.GenerateRandom(32);
        Write(browser, "authBegin", new JObject { ["extId"] = "ext", ["method"] = "auth-sma-hmac256", ["cc"] = cc.ToBase64UrlEncoded() });
        var authContinue = Read(browser, timeout)["payload"];
        var cs = ((string)authContinue["cs"]).ToBytesFromBase64UrlEncoded();
        var m3 = Cryptography.HmacSha256(secret, Cryptography.Sha256(cs, cc));
        Assert.Equal(m3.ToBase64UrlEncoded(), (string)authContinue["M3"]);

        // M4 is the HMAC of M3 under the secret, which shows the app that the extension holds it
        // too.
        var m4 = Cryptography.HmacSha256(secret, m3);
        Write(browser, "authVerify", new JObject { ["M4"] = m4.ToBase64UrlEncoded() });
        var welcome = Read(browser, timeout);
        Assert.Equal("welcome", (string)welcome["action"]);
        // Both keys come from the secret. The encryption key covers m3, m4 and "encryption" in
        // that order; the HMAC key covers m4, m3 and "hmac", with M3 and M4 swapped.
        var encryption = new SmaBrowserApiEncryption(
            Cryptography.HmacSha256(secret, m3.Append(m4, "encryption".ToBytesFromUtf8())),
            Cryptography.HmacSha256(secret, m4.Append(m3, "hmac".ToBytesFromUtf8())), "extension");
        // The welcome payload is encrypted, so decrypting it shows that both sides derived the
        // same keys.
        Assert.Contains("aead-cbchmac-256", encryption.Decrypt((JObject)welcome["payload"])["capabilities"].Values<string>());

        // A message with a changed byte is dropped, and a save that Brain has no plan for (its
        // modules are absent) leaves the session answering: the next reply is the fifth message.
        var changed = encryption.Encrypt(new JObject());
        var data = changed["data"].ToBytesFromBase64UrlEncoded();
        // This flips the lowest bit of the last byte, so the message no longer matches its MAC.
        data[data.Length - 1] ^= 1;
        changed["data"] = data.ToBase64UrlEncoded();
        Write(browser, "showPopup", changed);
        Write(browser, "saveLogin", encryption.Encrypt(new JObject { ["context"] = "manual-save", ["collectedDocument"] = new JObject(), ["login"] = new JObject() }));
        Write(browser, "showPopup", encryption.Encrypt(new JObject()));
        // authNew, authRegistered, authContinue and welcome came before. A reply numbered 5 shows
        // that neither the changed showPopup nor saveLogin drew a numbered reply.
        var reply = Read(browser, timeout);
        Assert.Equal("getActiveURL", (string)reply["action"]);
        Assert.Equal(5, (int)reply["number"]);

        // A second pairing whose M4 is not the HMAC of M3 is refused.
        using var other = Connect();
        Write(other, "hello", new JObject { ["version"] = "4", ["capabilities"] = new JArray("auth-sma-hmac256", "aead-cbchmac-256"), ["extId"] = "ext" });
        // The extId is already registered, so hello is answered with authBegin instead of authNew.
        Assert.Equal("authBegin", (string)Read(other, timeout)["action"]);
        Write(other, "authBegin", new JObject { ["extId"] = "ext", ["method"] = "auth-sma-hmac256", ["cc"] = cc.ToBase64UrlEncoded() });
        Assert.Equal("authContinue", (string)Read(other, timeout)["action"]);
        // This m4 comes from the first pairing and not from this pairing's authContinue, so it
        // gives authFail with bad-mac.
        Write(other, "authVerify", new JObject { ["M4"] = m4.ToBase64UrlEncoded() });
        var authFail = Read(other, timeout);
        Assert.Equal("authFail", (string)authFail["action"]);
        Assert.Equal("bad-mac", (string)authFail["payload"]["reason"]);
    }

    // A browser end of a new native messaging connection, with its session reading in the background.
    static Stream Connect()
    {
        var browser = OpenPipe(out var connection);
        new BrowserSession(connection, null);
        // Each call to Receive reads one message, as the tests below show by waiting for a single
        // call. The loop keeps reading until the connection dies, and the task is never awaited.
        Task.Run(() => { while (connection.IsAlive) connection.Receive(); });
        return browser;
    }

    // The browser's end of a new named pipe, and the native messaging connection over it.
    static Stream OpenPipe(out NativeMessagingBrowserConnection connection)
    {
        var name = "nm-" + Guid.NewGuid().ToString("N");
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var browser = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The wait is started before the client connects. Connect throws a TimeoutException if no
        // connection comes within 10000 ms.
        var waiting = pipe.WaitForConnectionAsync();
        browser.Connect(10000);
        waiting.Wait();
        connection = new NativeMessagingBrowserConnection(pipe, new ProcessInformation());
        return browser;
    }

    static void Write(Stream browser, string action, JObject payload)
    {
        var bytes = Encoding.UTF8.GetBytes(new JObject { ["action"] = action, ["payload"] = payload }.ToString());
        // The frame follows native messaging: a 4-byte length in the machine's byte order, then
        // the UTF-8 JSON. The length counts bytes, not characters.
        browser.Write(BitConverter.GetBytes(bytes.Length));
        browser.Write(bytes);
    }

    // The next message; the state that the app sends for a reconnect ("~") is skipped.
    static JObject Read(Stream browser, CancellationToken timeout)
    {
        while (true)
        {
            var length = new byte[4];
            browser.ReadExactlyAsync(length, timeout).AsTask().Wait();
            var bytes = new byte[BitConverter.ToInt32(length, 0)];
            browser.ReadExactlyAsync(bytes, timeout).AsTask().Wait();
            var message = Encoding.UTF8.GetString(bytes);
            // A message starting with "~" is skipped and the loop reads the next frame.
            if (!message.StartsWith("~"))
                return JObject.Parse(message);
        }
    }

    // The pairing test above takes the frames of normal messages; a length past 1 MiB ends the
    // connection at once, without waiting for its bytes or raising a message.
    [Fact]
    public void AnOverLongFrameEndsTheConnection()
    {
        using var browser = OpenPipe(out var connection);
        var received = new List<string>();
        connection.Received += received.Add;

        // The value is 1048576 (1 MiB) plus 1, the smallest length that is refused. No message
        // bytes follow it.
        browser.Write(BitConverter.GetBytes(1048577));
        var receiving = Task.Run(connection.Receive);

        Assert.True(receiving.Wait(TimeSpan.FromSeconds(10)));
        Assert.False(connection.IsAlive);
        Assert.Empty(received);
    }

    // A message whose bytes arrive in two writes is read whole, and the connection stays alive.
    [Fact]
    public void AMessageArrivingInPartsIsReadWhole()
    {
        using var browser = OpenPipe(out var connection);
        var received = new List<string>();
        connection.Received += received.Add;

        // The frame announces 6 bytes but only 3 are sent at first.
        browser.Write(BitConverter.GetBytes(6));
        browser.Write(Encoding.UTF8.GetBytes("abc"));
        // Flushing puts "abc" in the pipe before Receive starts. The 500 ms sleep lets Receive
        // block on the partial message before "def" completes it.
        browser.Flush();
        var receiving = Task.Run(connection.Receive);
        Thread.Sleep(500);
        browser.Write(Encoding.UTF8.GetBytes("def"));

        Assert.True(receiving.Wait(TimeSpan.FromSeconds(10)));
        Assert.True(connection.IsAlive);
        Assert.Equal(new[] { "abcdef" }, received);
    }

    [Fact]
    public void EachActionReachesItsHandlerWithoutNulls()
    {
        // Receive raises Received directly, so each message reaches the BrowserApi at once with no
        // pipe, and replies are dropped.
        var connection = new TestConnection();
        var api = new RecordingApi(connection);
        // "somethingElse" reaches no handler, which is why 15 actions give 14 handler names below.
        var actions = new[] { "hello", "showPopup", "loginBookmarkLoaded", "activeURL", "activeURLRequestIgnored", "collectDocumentResults", "fillItemResults", "authFail", "authRegister", "authBegin", "authVerify", "saveLogin", "pressEnterKey", "executeFillScriptCompleted", "somethingElse" };

        foreach (var action in actions)
            connection.Receive(new JObject { ["action"] = action, ["payload"] = new JObject { ["url"] = null, ["extId"] = "x" } }.ToString());

        Assert.Equal(new[] { "OnHello", "OnShowPopup", "OnLoginBookmarkLoaded", "OnActiveUrl", "OnActiveUrlIgnored", "OnCollectDocumentResults", "OnFillItemResults", "OnAuthFail", "OnAuthRegister", "OnAuthBegin", "OnAuthVerify", "OnSaveLogin", "OnPressEnterKey", "OnExecuteFillScriptCompleted" }, api.Handled);
        Assert.All(api.Payloads, payload => Assert.Equal("{\"extId\":\"x\"}", payload));
    }

    [Fact]
    public void NakedDomainsFollowThePublicSuffixRules()
    {
        Assert.Equal("example.com", UrlTools.GetNakedDomainFromUrl("https://www.login.example.com/a"));
        Assert.Equal("example.co.uk", UrlTools.GetNakedDomainFromHost("www.example.co.uk"));
        // The public suffix list makes every label under kobe.jp a suffix, so c.kobe.jp is one and
        // b.c.kobe.jp is the naked domain. The list's exception for city.kobe.jp makes that name
        // registrable itself. Every label under mm is likewise a suffix.
        Assert.Equal("b.c.kobe.jp", UrlTools.GetNakedDomainFromHost("a.b.c.kobe.jp"));
        Assert.Equal("city.kobe.jp", UrlTools.GetNakedDomainFromHost("www.city.kobe.jp"));
        Assert.Equal("b.c.mm", UrlTools.GetNakedDomainFromHost("a.b.c.mm"));
    }

    sealed class TestConnection : IBrowserConnection
    {
        public string Name => "test";
        public ProcessInformation ProcessInformation { get; } = new ProcessInformation();
        public event Action<string> Received;
        public void Receive(string message) => Received?.Invoke(message);
        public void Send(string message) { }
        public void Close() { }
    }

    sealed class RecordingApi : BrowserApi
    {
        public readonly List<string> Handled = new List<string>();
        public readonly List<string> Payloads = new List<string>();

        public RecordingApi(IBrowserConnection connection) : base(connection) { }

        void Record(string handler, JObject payload)
        {
            Handled.Add(handler);
            // Compact formatting keeps whitespace out of the strings that the test compares.
            Payloads.Add(payload.ToString(Newtonsoft.Json.Formatting.None));
        }

        protected override void OnHello(JObject payload) => Record(nameof(OnHello), payload);
        protected override void OnShowPopup(JObject payload) => Record(nameof(OnShowPopup), payload);
        protected override void OnLoginBookmarkLoaded(JObject payload) => Record(nameof(OnLoginBookmarkLoaded), payload);
        protected override void OnActiveUrl(JObject payload) => Record(nameof(OnActiveUrl), payload);
        protected override void OnActiveUrlIgnored(JObject payload) => Record(nameof(OnActiveUrlIgnored), payload);
        protected override void OnCollectDocumentResults(JObject payload) => Record(nameof(OnCollectDocumentResults), payload);
        protected override void OnFillItemResults(JObject payload) => Record(nameof(OnFillItemResults), payload);
        protected override void OnAuthFail(JObject payload) => Record(nameof(OnAuthFail), payload);
        protected override void OnAuthRegister(JObject payload) => Record(nameof(OnAuthRegister), payload);
        protected override void OnAuthBegin(JObject payload) => Record(nameof(OnAuthBegin), payload);
        protected override void OnAuthVerify(JObject payload) => Record(nameof(OnAuthVerify), payload);
        protected override void OnExecuteFillScriptCompleted(JObject payload) => Record(nameof(OnExecuteFillScriptCompleted), payload);
        protected override void OnPressEnterKey(JObject payload) => Record(nameof(OnPressEnterKey), payload);
        protected override void OnSaveLogin(JObject payload) => Record(nameof(OnSaveLogin), payload);
    }
}
