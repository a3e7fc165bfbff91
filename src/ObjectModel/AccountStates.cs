/*
 * One-letter account state codes, from pending and registered through active, suspended and
 * deleted.
 */
namespace TalroNix.OnePassword.ObjectModel {
    public static class AccountStates {
		public const string Pending = "P";
		public const string Registered = "R";
		public const string Verified = "V";
		public const string Active = "A";
		public const string Suspended = "S";
		public const string Deleted = "D";
    }
}
