/*
 * Registers this app as a native messaging host for the browser. It writes a per-user registry key
 * whose default value is the full path of FirefoxManifest.json, which sits beside the app's
 * assembly. Unregister deletes that key with all its subkeys, and does nothing when the key is
 * absent.
 */
using System.IO;
using Microsoft.Win32;

namespace TalroNix.OnePassword
{
    internal static class FirefoxNativeMessaging
    {
        public static bool? IsRegistered()
            => Expectation.IsMet();

        public static string RegistryPath
            => Expectation.ToString();

        public static void Register(bool firstTimeOnly)
        {
            // With firstTimeOnly set, the key is written only when IsMet returns null; an existing
            // true or false state is left alone.
            if (!firstTimeOnly || IsRegistered() == null)
                Expectation.Set();
        }

        public static void Unregister()
            => Registry.CurrentUser.DeleteSubKeyTree(SubKeyName, throwOnMissingSubKey: false);

        private const string SubKeyName = @"SOFTWARE\Mozilla\NativeMessagingHosts\2bua8c4s2c.com.talronix.1password";
        private static RegistryExpectation Expectation = new RegistryExpectation(
            @"HKEY_CURRENT_USER\" + SubKeyName, "",
            Path.Combine(
                Path.GetDirectoryName(typeof(App).Assembly.Location),
                "FirefoxManifest.json"));
    }
}
