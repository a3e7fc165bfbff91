/*
 * One-letter vault type codes plus two '#'-prefixed markers that cannot equal any letter code.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public static class VaultTypes {
		public const string Personal="P";
		public const string Everyone="E";
		public const string Template="T";
		public const string UserCreated="U";
		public const string Opv= "#opv";
		public const string Akc= "#akc";
	}
}
