/*
 * Writes, checks and deletes three current-user registry values that make the ellerix URL scheme
 * start this app's assembly with the opened URL as its argument.
 */
using Microsoft.Win32;
using TalroNix.OnePassword;

namespace TalroNix.OnePassword
{
	/// <summary>
	/// Registers the ellerix URL scheme under the current user's classes, which needs no
	/// elevation.
	/// </summary>
	static class ElleRixSchemeRegistration
	{
		private const string ExtensionSubKeyName = @"software\classes\ellerix";
		private const string ExtensionKeyName = @"HKEY_CURRENT_USER\software\classes\ellerix";

		/// <summary>
		/// Checks the three values in order and returns the first false or null that IsMet gives;
		/// the result is true only when all three report true.
		/// </summary>
		public static bool? IsRegistered()
		{
			foreach (RegistryExpectation expectation in new[] { ExtensionDefault, ExtensionProtocol, CommandProtocol })
			{
				bool? isMet = expectation.IsMet();

				if (isMet is false)
				{
					return false;
				}

				if (isMet is null)
				{
					return null;
				}
			}

			return true;
		}

		public static void Register(bool firstTimeOnly)
		{
			// With firstTimeOnly, the values are written only when IsRegistered returns null;
			// without it they are always rewritten.
			if (firstTimeOnly is false || IsRegistered() is null)
			{
				ExtensionDefault.Set();
				ExtensionProtocol.Set();
				CommandProtocol.Set();
			}
		}

		public static void Unregister()
		{
			// Deletes the scheme key with all its subkeys; the false argument makes a missing key
			// raise no error.
			Registry.CurrentUser.DeleteSubKeyTree(ExtensionSubKeyName, false);
		}

		private static RegistryExpectation ExtensionDefault = new RegistryExpectation(ExtensionKeyName, "", "URL:ellerix");
		private static RegistryExpectation ExtensionProtocol = new RegistryExpectation(ExtensionKeyName, "URL Protocol", "");
		private static RegistryExpectation CommandProtocol = new RegistryExpectation($@"{ExtensionKeyName}\shell\open\command", "", $@"""{typeof(App).Assembly.Location}"" ""%1""");
	}
}
