/*
 * Three-character category codes kept as strings: 0xx for core item kinds and special markers, 1xx
 * for further record kinds.
 */
namespace TalroNix.OnePassword.ObjectModel {
    public static class CategoryUuids {
		public const string Login="001";
		public const string CreditCard="002";
		public const string SecureNote="003";
		public const string Identity="004";
		public const string Password="005";
		public const string Document= "006";
		public const string Tombstone= "099"; // Represents an object that was deleted.
		/// <summary>
		/// Contains '$', so it can match no numeric category code.
		/// </summary>
		public const string PurchasePremium = "0$$";

		public const string SoftwareLicense="100";
		public const string BankAccount="101";
		public const string Database="102";
		public const string DriverLicense="103";
		public const string OutdoorLicense="104";
		public const string Membership="105";
		public const string Passport="106";
		public const string Rewards="107";
		public const string SocialSecurityNumber="108";
		public const string Router="109";
		public const string Server="110";
		public const string Email="111";

    }
}
