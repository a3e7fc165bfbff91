/*
 * One-letter account type codes, plus a "#Folder" marker that no single letter can equal.
 */
namespace TalroNix.OnePassword.ObjectModel {
    public static class AccountTypes {
		public const string Personal = "I";
		public const string Family = "F";
		public const string Business = "B";
		public const string Folder = "#Folder";
    }
}
