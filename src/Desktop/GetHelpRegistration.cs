/*
 * Checks, writes and removes the three current-user registry values that register the
 * onepassword-help URL scheme, which launches this app's assembly with the URL as its argument.
 */
using TalroNix.OnePassword.Framework;
using Microsoft.Win32;
using System.Collections.Generic;

namespace TalroNix.OnePassword.Desktop
{
	internal static class GetHelpRegistration
	{
		const string ExtensionSubKeyName = @"software\classes\onepassword-help";
		const string ExtensionKeyName = @"HKEY_CURRENT_USER\" + ExtensionSubKeyName;

		static RegistryExpectation ExtensionDefault = new RegistryExpectation(ExtensionKeyName, "", "URL:onepassword-help");
		static RegistryExpectation ExtensionProtocol = new RegistryExpectation(ExtensionKeyName, "URL Protocol", "");
		static RegistryExpectation CommandProtocol = new RegistryExpectation(ExtensionKeyName + @"\shell\open\command", "", $"\"{typeof(App).Assembly.Location}\" \"%1\"");

		/// <summary>
		/// Returns a tri-state result by checking the values in order. A null from any check
		/// returns null at once, the first unmet check returns false, and true means all three are
		/// met.
		/// </summary>
		public static bool? IsRegistered()
		{
			var expectations = new List<RegistryExpectation>()
			{
				ExtensionDefault,
				ExtensionProtocol,
				CommandProtocol
			};

			foreach (var expect in expectations)
			{
				var isExpected = expect.IsMet();

				if (isExpected == null)
					return null;
				if (!(isExpected.Value))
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
			// Passing false means no exception is thrown if the key is already absent. The config
			// flag then records that registration should be skipped.
			Registry.CurrentUser.DeleteSubKeyTree(ExtensionSubKeyName, false);
			Config.One.SkipHelperRegistration = true;
		}
	}

}
