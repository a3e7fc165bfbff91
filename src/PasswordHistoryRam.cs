using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Jsons;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// A retired password of item details; its JSON form is that of PasswordHistoryJson.
    /// </summary>
    public sealed class PasswordHistoryRam
    {
        public string Value;
        public long RetiredAt;

        public PasswordHistoryRam()
        {
        }

        public PasswordHistoryRam(JObject json)
        {
            if (json != null) this.Load(json);
        }

        public JObject ToJson(JObject json = null) => PasswordHistoryJson.ToJson(this, json);
    }
}
