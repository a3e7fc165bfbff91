// Test stand-in for the program's service root `The` (The.cs needs WPF): only the members that the
// linked src files read. The key derivations go to the program's own Bcrypt, as AppHost does.
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TalroNix.OnePassword.WinApi;

namespace TalroNix.OnePassword
{
    static class The
    {
        public static TestAppHost AppHost { get; } = new TestAppHost();
        public static IConsoleWriter Console { get; } = new TestConsole();
        public static TestUserSecrets UserSecrets { get; } = new TestUserSecrets();
        public static TestSettings Settings { get; } = new TestSettings();
        public static TestHttpClientFactory HttpClientFactory { get; } = new TestHttpClientFactory();
        public static TestBanners Banners { get; } = new TestBanners();
    }

    sealed class TestAppHost
    {
        public byte[] Pbkdf2Hmac1(string password, byte[] salt, int iterations) => Bcrypt.Pbkdf2Hmac1(password, salt, iterations);
        public byte[] Pbkdf2Hmac256(string password, byte[] salt, int iterations) => Bcrypt.Pbkdf2Hmac256(password, salt, iterations);
        public byte[] Pbkdf2Hmac512(string password, byte[] salt, int iterations) => Bcrypt.Pbkdf2Hmac512(password, salt, iterations);
        public string Normalize(string text) => text.Normalize(NormalizationForm.FormKD);
    }

    sealed class TestConsole : IConsoleWriter
    {
        public void Info(object content) { }
        public void Warning(object content) { }
        public void Error(object content) { }
        public void Secret(object content) { }
    }

    sealed class TestUserSecrets
    {
        public byte[] EncryptedMasterKey { get; set; }
    }

    sealed class TestSettings
    {
        public bool UseSgx { get; set; }
    }

    sealed class TestHttpClientFactory
    {
        public HttpClient Create() => new HttpClient();
    }

    sealed class TestBanners
    {
        public int Post(string content, BannerStyle bannerStyle = BannerStyle.Information, int bannerId = 0) => bannerId;
    }

    // What TeamSession and HttpConnection read of the workspace (WorkspaceAccount, App and the
    // notifier need WPF): the account, which signs in again on a 401 (here it cannot), and the
    // request counters.
    sealed class WorkspaceAccount
    {
        public Task<bool> AutoAuthorizeAsync() => Task.FromResult(false);
    }

    sealed class AccountNotificationsListener
    {
        public AccountNotificationsListener(WorkspaceAccount account) { }
    }

    sealed class App
    {
        public static App Current { get; } = new App();
        public TestWorkspace Workspace { get; } = new TestWorkspace();
    }

    sealed class TestWorkspace
    {
        public TestCounter HttpCount { get; } = new TestCounter();
        public TestCounter HttpTime { get; } = new TestCounter();
        public TestCounter HttpBytes { get; } = new TestCounter();
    }

    sealed class TestCounter
    {
        public void Increment(long? amount = 1L) { }
    }

    // The keyset row (the database issue's) that ServerKeySets and AccountEncryption read.
    public class KeysetRow
    {
        public string EncPriKey { get; set; }
        public string EncSymKey { get; set; }
        public string EncryptedBy { get; set; }
        public string PubKey { get; set; }
        public long Sn { get; set; }
        public string Uuid { get; set; }
    }
}
