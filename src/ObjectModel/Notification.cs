/*
 * Reads a push notification's session, user and device ids, and whether a vault changed.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	public sealed class Notification
	{
		public string SessionUuid { get; }
		public string UserUuid { get; }
		public string DeviceUuid { get; }
		public bool IsVaultChanged { get; }

		public Notification(JObject json)
		{
			SessionUuid = Json.GetString(json, "session");
			UserUuid = Json.GetString(json, "user");
			DeviceUuid = Json.GetString(json, "device");
			// Only a boolean true counts; a missing or false "vaultChanged" gives false.
			IsVaultChanged = Json.GetBool(json, "vaultChanged") == true;
		}
	}
}
