/*
 * Holds a former password value and its RetiredAt number, filled from JSON when json is not null.
 */
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Jsons;

namespace TalroNix.OnePassword
{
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
    }
}
