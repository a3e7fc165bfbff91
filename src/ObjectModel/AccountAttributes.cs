/*
 * Reads an account's attributes from a JSON object into read-only properties that are set once, in
 * the constructor. Missing version numbers become 0, and the base avatar URL loses any trailing
 * slash.
 */
namespace TalroNix.OnePassword.ObjectModel {
	using System;
	using Newtonsoft.Json.Linq;

	internal sealed class AccountAttributes {

		public string AccountUuid { get; }
		public string AccountAvatar { get; }
		public string AccountName { get; }
		public string AccountState { get; }
		public string AccountType { get; }
		public long AccountVersion { get; }
		public string Avatar { get; }
		public string BaseAttachmentURL { get; }
		public string BaseAvatarURL { get; }
		public string Email { get; }
		public string FirstName { get; }
		public string LastName { get; }
		public string State { get; }
		public long UserVersion { get; }

		public AccountAttributes(JObject json) {
			AccountUuid = Json.GetString(json, "accountUuid");
			AccountAvatar = Json.GetString(json, "accountAvatar");
			AccountName = Json.GetString(json, "accountName");
			AccountState = Json.GetString(json, "accountState");
			AccountType = Json.GetString(json, "accountType");
			// When accountVersion is absent, the nullable result falls back to 0, so callers
			// cannot tell an absent value from a real zero.
			AccountVersion = Json.GetLong(json, "accountVersion") ?? 0;
			Avatar = Json.GetString(json, "avatar");
			BaseAttachmentURL = Json.GetString(json, "baseAttachmentURL");
			// Trailing slashes are removed so that appending "/uuid/name" gives a single slash;
			// for example, a base ending "avatars/" becomes "avatars".
			BaseAvatarURL = Json.GetString(json, "baseAvatarURL")?.TrimEnd('/');
			Email = Json.GetString(json, "email");
			FirstName = Json.GetString(json, "firstName");
			LastName = Json.GetString(json, "lastName");
			State = Json.GetString(json, "state");
			UserVersion = Json.GetLong(json, "userVersion") ?? 0;
		}
		/// <summary>
		/// Empty is one shared instance, built from a null object.
		/// </summary>
		public static AccountAttributes Empty { get; } = new AccountAttributes(null);

	}

}
