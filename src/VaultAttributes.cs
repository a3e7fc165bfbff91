/*
 * Reads a vault's display attributes from a JSON object, plus a folder path and base64-decoded
 * overview and master keys when an opvault sub-object is present.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    sealed class VaultAttributes
    {
        public string Title { get; }
        public string Description { get; }
        public string Avatar { get; }
        public string Color { get; }
        public string LocalFolderPath { get; }
        public byte[] LocalOverviewKey { get; }
        public byte[] LocalMasterKey { get; }


        public VaultAttributes(JObject json)
        {
            // Each lookup passes null as the default for a missing key.
            Title = Json.GetString(json, "name", null);
            Description = Json.GetString(json, "desc", null);
            Avatar = Json.GetString(json, "avatar", null);
            Color = Json.GetString(json, "color", null);
            // Without an opvault object the path and both keys stay null.
            if (json["opvault"] is JObject f)
            {
                LocalFolderPath = Json.GetString(f, "path", null);
                LocalOverviewKey = Json.GetString(f, "overviewKey", null).ToBytesFromBase64();
                LocalMasterKey = Json.GetString(f, "masterKey", null).ToBytesFromBase64();
            }
        }
    }
}
