/*
 * Registers, checks and removes the per-user Windows registry entries that the desktop app needs.
 * Four static classes each cover one integration: the Chrome and Firefox native messaging hosts,
 * start at sign-in, and the onepassword4-extension URL protocol. Each one checks and writes its
 * values through RegistryExpectation objects, so IsRegistered and Register compare and write the
 * same values. Unregister deletes the keys or values directly by path.
 */
using TalroNix.OnePassword.Framework;
using Microsoft.Win32;
using System.IO;

namespace TalroNix.OnePassword.Desktop.BrowserExtensions
{
	internal static class ChromeNativeMessaging
	{
		/// <summary>
		/// The default value of the host key holds the full path of ChromeManifest.json, which sits
		/// next to the app's assembly.
		/// </summary>
		private static RegistryExpectation Expectation = new RegistryExpectation(@"HKEY_CURRENT_USER\SOFTWARE\Google\Chrome\NativeMessagingHosts\2bua8c4s2c.com.talronix.1password", "",
			Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "ChromeManifest.json"));
		/// <summary>
		/// Must name the same key as the expectation above, minus the hive prefix, or Unregister
		/// would delete a different key than the one Register writes.
		/// </summary>
		private const string SubKeyName = @"SOFTWARE\Google\Chrome\NativeMessagingHosts\2bua8c4s2c.com.talronix.1password";

		public static bool? IsRegistered() => Expectation.IsMet();

		public static void Register() => Expectation.Set();

		/// <summary>
		/// Passing false means no exception is thrown if the key tree is already gone, so
		/// unregistering twice is harmless.
		/// </summary>
		public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(SubKeyName, false);
	}

	internal static class FirefoxNativeMessaging
	{
		/// <summary>
		/// Same layout as the Chrome class, but under the Mozilla key and pointing at
		/// FirefoxManifest.json.
		/// </summary>
		private static RegistryExpectation Expectation = new RegistryExpectation(@"HKEY_CURRENT_USER\SOFTWARE\Mozilla\NativeMessagingHosts\2bua8c4s2c.com.talronix.1password", "",
			Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "FirefoxManifest.json"));
		private const string SubKeyName = @"SOFTWARE\Mozilla\NativeMessagingHosts\2bua8c4s2c.com.talronix.1password";

		public static bool? IsRegistered() => Expectation.IsMet();

		public static void Register() => Expectation.Set();

		public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(SubKeyName, false);
	}

	internal static class AutoStartRegistration
	{
		/// <summary>
		/// The value named "1Password 6" under Run holds the quoted assembly path followed by
		/// /silent.
		/// </summary>
		private static RegistryExpectation Expectation = new RegistryExpectation(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "1Password 6",
			$@"""{ typeof(App).Assembly.Location}"" /silent");
		private const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

		public static bool? IsRegistered()
		{
			bool? isMet = Expectation.IsMet();
			// Passes the three-state result through unchanged: null stays null, and otherwise the
			// result is true only when the expectation is met.
			if (isMet == null)
				return null;
			return isMet == true;
		}

		public static void Register()
		{
			Expectation.Set();
		}

		public static void Unregister()
		{
			// Only the app's own value is removed from the shared Run key, and false means a
			// missing value raises no exception.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AutoStartRegistration.KeyPath, true))
				key.DeleteValue(Expectation.ValueName, false);
		}
	}

	internal static class HelperRegistration
	{
		const string ExtensionSubKeyName = @"software\classes\onepassword4-extension";
		const string ExtensionKeyName = @"HKEY_CURRENT_USER\" + ExtensionSubKeyName;

		/// <summary>
		/// A URL: default value together with an empty "URL Protocol" value is the Windows
		/// convention that turns the key into a URL scheme handler.
		/// </summary>
		private static RegistryExpectation ExtensionDefault = new RegistryExpectation(ExtensionKeyName, "", "URL:onepassword4-extension");
		private static RegistryExpectation ExtensionProtocol = new RegistryExpectation(ExtensionKeyName, "URL Protocol", "");
		/// <summary>
		/// The shell substitutes the launched URL for "%1", so the app receives it as a quoted
		/// argument.
		/// </summary>
		private static RegistryExpectation CommandProtocol = new RegistryExpectation($@"{ExtensionKeyName}\shell\open\command", "",
			$@"""{typeof(App).Assembly.Location}"" ""%1""");

		public static bool? IsRegistered()
		{
			// Checks run in order and stop at the first null or false, so later entries are not
			// checked once one fails.
			foreach (var key in new[] { ExtensionDefault, ExtensionProtocol, CommandProtocol })
			{
				bool? isMet = key.IsMet();
				if (isMet == null)
					return null;
				else if (isMet == false)
					return false;
			}
			return true;
		}

		public static void Register()
		{
			ExtensionDefault.Set();
			ExtensionProtocol.Set();
			CommandProtocol.Set();
		}

		public static void Unregister()
		{
			// Removes all three entries in one call, because they all sit under the same key tree.
			Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ExtensionSubKeyName, false);
			// Records on the shared Config that helper registration should be skipped.
			Singleton<Config>.One.SkipHelperRegistration = true;
		}
	}
}
