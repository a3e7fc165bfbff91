/*
 * Keeps a per-user Run registry value that starts the running executable with a /silent argument.
 * One RegistryExpectation holds the key path, value name and expected data, and it does the
 * checking and writing; Unregister deletes the value directly.
 */
using Microsoft.Win32;

namespace TalroNix.OnePassword
{
    internal static class AutoStartRegistration
    {
        public static bool? IsRegistered()
            => Expectation.IsMet();

        public static string RegistryPath
            => Expectation.ToString();

        public static void Register(bool firstTimeOnly)
        {
            // With firstTimeOnly set, the value is written only when IsMet returns null, so an
            // existing true or false state is left as it is.
            if (!firstTimeOnly || IsRegistered() == null)
                Expectation.Set();
        }

        public static void Unregister()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath, true))
            {
                // OpenSubKey returns null if the Run key is absent; then there is nothing to remove.
                key?.DeleteValue(Expectation.ValueName, throwOnMissingValue: false);
            }
        }

        private const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private static RegistryExpectation Expectation = new RegistryExpectation(
            @"HKEY_CURRENT_USER\" + KeyPath, "1Password 6",
            $"\"{System.Environment.ProcessPath}\" /silent");
    }
}
