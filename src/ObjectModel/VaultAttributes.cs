/*
 * Copies a vault's name, description, avatar and color from a JSON object into read-only
 * properties once, at construction.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class VaultAttributes
    {
        public VaultAttributes(JObject json)
        {
            Title = Json.GetString(json, "name");
            Description = Json.GetString(json, "desc");
            Avatar = Json.GetString(json, "avatar");
            Color = Json.GetString(json, "color");
        }

        public string Title { get; }
        public string Description { get; }
        public string Avatar { get; }
        public string Color { get; }
    }
}
