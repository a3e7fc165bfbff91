using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
using Xunit;

public class BrowserTests
{
    [Fact]
    public void PairingKeysOpenAMessageAndRefuseAChangedByte()
    {
        // The derivations of BrowserSession.OnAuthBegin and OnAuthVerify, with vectors computed
        // apart from the program.
        var secret = new byte[32];
        for (var i = 0; i < secret.Length; i++)
            secret[i] = (byte)i;
        var cs = Enumerable(0x11);
        var cc = Enumerable(0x22);

        var m3 = Cryptography.HmacSha256(secret, Cryptography.Sha256(cs, cc));
        var m4 = Cryptography.HmacSha256(secret, m3);
        var encryptionKey = Cryptography.HmacSha256(secret, m3.Append(m4, "encryption".ToBytesFromUtf8()));
        var validationKey = Cryptography.HmacSha256(secret, m4.Append(m3, "hmac".ToBytesFromUtf8()));
        Assert.Equal("153a2bf7ae9babe00abd19535b8de94c3cec78ea801253510749f8761a8ba569", m3.ToHex());
        Assert.Equal("5b2c0904106f2c41183541c446dea8264a8454ac2f9f4d8c09c87260b6ff67f2", m4.ToHex());
        Assert.Equal("94fd2ffe712913752a3d090f28e80973a9026288e579e1c15ebe86a306f63157", encryptionKey.ToHex());
        Assert.Equal("f214502efbea70dcce6094d4557f553a992fbbe6960abc1bf252341e545a3182", validationKey.ToHex());

        var sender = new SmaBrowserApiEncryption(encryptionKey, validationKey, "extension");
        var receiver = new SmaBrowserApiEncryption(encryptionKey, validationKey, "app");
        var message = new JObject { ["url"] = "https://example.com/login", ["itemId"] = 7 };

        var encrypted = sender.Encrypt(message);
        Assert.True(JToken.DeepEquals(message, receiver.Decrypt(encrypted)));

        var data = encrypted["data"].ToBytesFromBase64UrlEncoded();
        data[data.Length - 1] ^= 1;
        encrypted["data"] = data.ToBase64UrlEncoded();
        Assert.Null(receiver.Decrypt(encrypted));
    }

    [Fact]
    public void NativeMessagingFramesEachMessageWithItsLength()
    {
        var name = "nm-" + Guid.NewGuid().ToString("N");
        using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var browser = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        var waiting = pipe.WaitForConnectionAsync();
        browser.Connect(10000);
        waiting.Wait();

        var connection = new NativeMessagingBrowserConnection(pipe, new ProcessInformation());
        var received = new List<string>();
        connection.Received += received.Add;

        var hello = "{\"action\":\"hello\",\"payload\":{\"version\":\"ü\"}}";
        browser.Write(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(hello)));
        browser.Write(Encoding.UTF8.GetBytes(hello));
        connection.Receive();
        Assert.Equal(new[] { hello }, received);

        connection.Send("{\"ü\":1}");
        var frame = new byte[4 + 8];
        browser.ReadExactly(frame);
        Assert.Equal(8, BitConverter.ToInt32(frame, 0));
        Assert.Equal("{\"ü\":1}", Encoding.UTF8.GetString(frame, 4, 8));

        // A length past 1 MiB ends the connection without raising a message.
        browser.Write(BitConverter.GetBytes(1048577));
        connection.Receive();
        Assert.False(connection.IsAlive);
        Assert.Single(received);
    }

    [Fact]
    public void WhitelistKnowsListedPublishersOnly()
    {
        Assert.True(BrowsersWhitelist.IsKnownPublisher("Mozilla Corporation"));
        Assert.False(BrowsersWhitelist.IsKnownPublisher("Unknown Browser Ltd"));
    }

    [Fact]
    public void EachActionReachesItsHandlerWithoutNulls()
    {
        var connection = new TestConnection();
        var api = new RecordingApi(connection);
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
        Assert.Equal("b.c.kobe.jp", UrlTools.GetNakedDomainFromHost("a.b.c.kobe.jp"));
        Assert.Equal("city.kobe.jp", UrlTools.GetNakedDomainFromHost("www.city.kobe.jp"));
        Assert.Equal("b.c.mm", UrlTools.GetNakedDomainFromHost("a.b.c.mm"));
    }

    static byte[] Enumerable(byte value)
    {
        var bytes = new byte[32];
        Array.Fill(bytes, value);
        return bytes;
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
