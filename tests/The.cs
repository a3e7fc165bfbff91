// Test stand-in for the program's service root `The` (The.cs needs WPF): only the members that the
// linked src files read. The key derivations go to the program's own Bcrypt, as AppHost does.
using System.Text;
using TalroNix.OnePassword.WinApi;

namespace TalroNix.OnePassword
{
    static class The
    {
        public static TestAppHost AppHost { get; } = new TestAppHost();
        public static IConsoleWriter Console { get; } = new TestConsole();
        public static TestUserSecrets UserSecrets { get; } = new TestUserSecrets();
        public static TestSettings Settings { get; } = new TestSettings();
        public static TestSettingsWriteThread SettingsWriteThread { get; } = new TestSettingsWriteThread();
    }

    sealed class TestAppHost
    {
        public byte[] Pbkdf2Hmac1(string password, byte[] salt, int iterations) => Bcrypt.Pbkdf2Hmac1(password, salt, iterations);
        public byte[] Pbkdf2Hmac256(string password, byte[] salt, int iterations) => Bcrypt.Pbkdf2Hmac256(password, salt, iterations);
        public byte[] Pbkdf2Hmac512(string password, byte[] salt, int iterations) => Bcrypt.Pbkdf2Hmac512(password, salt, iterations);
        public string Normalize(string text) => text.Normalize(NormalizationForm.FormKD);
        public System.Collections.Generic.IEnumerable<string> GetInstalledLanguages() => new string[0];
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
        public void SetAutoSaveIgnoreList(string value) { }
    }

    sealed class TestSettings
    {
        public bool UseSgx { get; set; }
    }

    sealed class TestSettingsWriteThread
    {
        public void Require() { }
    }

    // Settings.cs names Program for the folder of app.json (here the test output).
    static class Program { }
}
