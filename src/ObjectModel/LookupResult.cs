/*
 * Turns an account-lookup JSON reply into a status and the details needed to go on signing in: the
 * SRP parameters, the secret key id, the session id and any changed email or domain. When the
 * reply is null, every property keeps its default value.
 */
using System.Text;
using TalroNix.OnePassword.Framework;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	public sealed class LookupResult
	{
		public LookupStatus Status { get; }
		/// <summary>
		/// Always a non-null instance; its fields are filled only when the reply has a "userAuth"
		/// object.
		/// </summary>
		public SrpParameters UserAuthorization { get; } = new SrpParameters();
		public string SecretKeyUuid { get; }
		public string SessionId { get; }
		public string NewEmail { get; }
		public string NewDomain { get; }
		/// <summary>
		/// These three flags are settable and are not read from the reply here.
		/// </summary>
		public bool IsDeprecatedApi { get; set; }
		public bool IsUserSuspended { get; set; }
		public bool IsUserDeleted { get; set; }

		public LookupResult(JObject json)
		{
			if (json != null)
			{
				// A missing or unrecognized "status" string maps to LookupStatus.Unknown.
				switch (Json.GetString(json, "status"))
				{
					case "device-deleted":
						Status = LookupStatus.DeviceDeleted;
						break;

					case "device-not-registered":
						Status = LookupStatus.UnknownDevice;
						break;

					case "not-registered":
						Status = LookupStatus.UnknownUser;
						break;

					case "ok":
						Status = LookupStatus.Ok;
						break;

					default:
						Status = LookupStatus.Unknown;
						break;
				}

				SecretKeyUuid = Json.GetString(json, "accountKeyUuid");
				SessionId = Json.GetString(json, "sessionID");
				// A "userAuth" value that is not a JSON object is ignored, which leaves the SRP
				// parameters at their defaults.
				if (json["userAuth"] is JObject userAuth)
				{
					UserAuthorization.Algorithm = Json.GetString(userAuth, "alg");
					// An absent iteration count becomes 0.
					UserAuthorization.Iterations = Json.GetUint(userAuth, "iterations") ?? 0;
					UserAuthorization.Method = Json.GetString(userAuth, "method");
					UserAuthorization.Salt = Json.GetString(userAuth, "salt").ToBytesFromBase64UrlEncoded();
				}

				NewEmail = Json.GetString(json, "newEmail");
				NewDomain = Json.GetString(json, "newDomain");
			}
		}
	}
}
