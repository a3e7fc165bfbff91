/*
 * Registers a per-user onepassword-help URL protocol under HKEY_CURRENT_USER using three registry
 * expectations: IsRegistered checks them, Register writes them, and Unregister deletes the whole
 * key tree.
 */
using System.Windows;
using Microsoft.Win32;

namespace TalroNix.OnePassword
{
	static class GetHelpRegistration
	{
		const string ExtensionSubKeyName = @"software\classes\onepassword-help";
		const string ExtensionKeyName = @"HKEY_CURRENT_USER\software\classes\onepassword-help";

		static RegistryExpectation ExtensionDefault = new RegistryExpectation(ExtensionKeyName, "", "URL:onepassword-help");
		static RegistryExpectation ExtensionProtocol = new RegistryExpectation(ExtensionKeyName, "URL Protocol", "");
		/// <summary>
		/// The handler launches this executable's path with the clicked link quoted as its only
		/// argument.
		/// </summary>
		static RegistryExpectation CommandProtocol = new RegistryExpectation($@"{ExtensionKeyName}\shell\open\command", "",
			$"\"{System.Environment.ProcessPath}\" \"%1\"");

		public static bool? IsRegistered()
		{
			foreach (var item in new[] { ExtensionDefault, ExtensionProtocol, CommandProtocol })
			{
				// Checking stops at the first null, which returns null, or at the first false.
				// True needs all three to be met.
				var ret = item.IsMet();
				if (ret == null) return null;
				if (!(bool)ret) return false;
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
			// Passing false means a missing key raises no exception, so unregistering twice is
			// harmless.
			Registry.CurrentUser.DeleteSubKeyTree(ExtensionSubKeyName, false);
		}

	}
}
