/*
 * Reads a lookup reply into a status, session and key identifiers, SRP parameters and any new
 * email or domain the server reports.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    internal sealed class LookupResult
    {
        public LookupStatus Status { get; }
        public string SecretKeyUuid { get; }
        public string SessionId { get; }
        /// <summary>
        /// Always a non-null instance; its fields keep their defaults unless the reply holds a
        /// userAuth object.
        /// </summary>
        public SrpParameters UserAuthorization { get; } = new SrpParameters();
        public string NewEmail { get; }
        public string NewDomain { get; }

        public LookupResult(LookupStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// A null reply leaves every property at its default, Status included.
        /// </summary>
        public LookupResult(JObject json)
        {
            if (json != null)
            {
                switch (json.GetString("status"))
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
                // Any other status string, or a missing one, maps to Unknown.
                default:
                    Status = LookupStatus.Unknown;
                    break;
                }
                SecretKeyUuid = json.GetString("accountKeyUuid");
                SessionId = json.GetString("sessionID");
                if (json["userAuth"] is JObject srp)
                {
                    UserAuthorization.Algorithm = srp.GetString("alg");
                    // A missing iterations count becomes 0.
                    UserAuthorization.Iterations = srp.GetUint("iterations") ?? 0;
                    UserAuthorization.Method = srp.GetString("method");
                    // The salt arrives base64url-encoded and is kept as bytes.
                    UserAuthorization.Salt = srp.GetString("salt").ToBytesFromBase64UrlEncoded();
                }
                NewEmail = json.GetString("newEmail");
                // newHost wins when both names are present.
                NewDomain = json.GetString("newHost") ?? json.GetString("newDomain");
            }
        }
    }
}
