/*
 * Registers a per-user URL protocol handler. The key's default value names the protocol, an empty
 * "URL Protocol" value marks the key as a URL scheme, and the shell\open\command default launches
 * the running executable with the URL as its one quoted argument. The three values are checked and
 * written together, and removal deletes the whole key tree.
 */
using Microsoft.Win32;

namespace TalroNix.OnePassword
{
    internal static class HelperRegistration
    {
        private const string ExtensionSubKeyName = @"software\classes\onepassword4-extension";
        private const string ExtensionKeyName = @"HKEY_CURRENT_USER\" + ExtensionSubKeyName;

        private static RegistryExpectation ExtensionDefault = new RegistryExpectation(
            ExtensionKeyName, "", "URL:onepassword4-extension");

        private static RegistryExpectation ExtensionProtocol = new RegistryExpectation(
            ExtensionKeyName, "URL Protocol", "");

        private static RegistryExpectation CommandProtocol = new RegistryExpectation(
            ExtensionKeyName + @"\shell\open\command", "", $"\"{System.Environment.ProcessPath}\" \"%1\"");

        public static bool? IsRegistered()
        {
            // Checks run in order and stop at the first result that is not true, so the earliest
            // null or false decides. For example, if the default value gives false and the
            // protocol value gives null, the result is false.
            foreach (var expectation in new[] { ExtensionDefault, ExtensionProtocol, CommandProtocol })
            {
                switch (expectation.IsMet())
                {
                    case null:
                        return null;

                    case false:
                        return false;
                }
            }

            return true;
        }

        public static void Register(bool firstTimeOnly)
        {
            // All three values are rewritten together, so a partly written key is completed in one
            // pass.
            if (!firstTimeOnly || IsRegistered() == null)
            {
                ExtensionDefault.Set();
                ExtensionProtocol.Set();
                CommandProtocol.Set();
            }
        }

        public static void Unregister()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ExtensionSubKeyName, throwOnMissingSubKey: false);
        }
    }
}
