/*
 * Collects the short string codes for account billing status, account state, account type, item
 * category and Duo authentication status, as constants grouped in static classes.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	static class AccountBillingStatuses
	{
		/// <summary>
		/// Letters are reused across classes with different meanings: "A" is Active in billing and
		/// in state, while "F" is Frozen billing but a Family account type, so a code is only
		/// meaningful alongside the field it came from.
		/// </summary>
		public const string Trialing  = "T";
		public const string Active    = "A";
		public const string CancelAtEnd = "C";
		public const string Lapsed    = "L";
		public const string Frozen    = "F";
	}

	static class AccountStates
	{
		public const string Pending    = "P";
		public const string Registered = "R";
		public const string Verified   = "V";
		public const string Active     = "A";
		public const string Suspended  = "S";
		public const string Deleted    = "D";
	}

	static class AccountTypes
	{
		public const string Personal = "I"; // short for Individual, because P is already used for Pending
		public const string Family   = "F";
		public const string Business = "B";
		/// <summary>
		/// A multi-character code starting with '#', so it cannot collide with the single-letter
		/// account types.
		/// </summary>
		public const string Folder   = "#Folder";
		public const string Local    = "L";
	}

	static class CategoryUuids
	{
		/// <summary>
		/// Category codes are strings, not numbers: "001" keeps its leading zeros and "0$$" has no
		/// numeric form, so they compare only as text.
		/// </summary>
		public const string Login             = "001";
		public const string CreditCard        = "002";
		public const string SecureNote        = "003";
		public const string Identity          = "004";
		public const string Password          = "005";
		public const string Document          = "006";
		public const string Tombstone         = "099";
		public const string PurchasePremium   = "0$$";
		public const string SoftwareLicense   = "100";
		public const string BankAccount       = "101";
		public const string Database          = "102";
		public const string DriverLicense     = "103";
		public const string OutdoorLicense    = "104";
		public const string Membership        = "105";
		public const string Passport          = "106";
		public const string Rewards           = "107";
		public const string SocialSecurityNumber = "108";
		public const string Router            = "109";
		public const string Server            = "110";
		public const string Email             = "111";
		/// <summary>
		/// From here on the codes start with '~', which keeps them apart from every digit-based
		/// code above.
		/// </summary>
		public const string Favorites         = "~favorites";
		public const string Trash             = "~trash";
		public const string Watchtower        = "~watchtower";
		public const string OfflineChanges    = "~offlinechanges";
		public const string SyncErrors        = "~syncerrors";
		/// <summary>
		/// Casing varies, as "~weakPasswords" beside "~password3yrs" shows, so each value must be
		/// matched exactly as written.
		/// </summary>
		public const string WeakPassword      = "~weakPasswords";
		public const string PasswordOverThreeYears = "~password3yrs";
		public const string PasswordOneToThreeYears = "~password1to3yrs";
		public const string PasswordSixToTwelveMonths = "~password6to12mth";
		public const string DuplicatePasswords = "~duplicatepasswords";
	}

	static class DuoStatuses
	{
		/// <summary>
		/// Duo statuses are lowercase words compared as given.
		/// </summary>
		public const string Enroll = "enroll";
		public const string Allow = "allow";
		public const string Deny = "deny";
		public const string Calling = "calling";
		public const string Pushed = "pushed";
		public const string Waiting = "waiting";
		public const string Answered = "answered";
	}
}
