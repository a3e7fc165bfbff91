/*
 * Reads and writes one retired password entry, with the password under "value" and its retirement
 * time under "time".
 */
namespace TalroNix.OnePassword.Jsons
{
    using Newtonsoft.Json.Linq;
    using OnePassword.Rams;

    public static class PasswordHistoryJson
    {
        const string value = "value";
        const string time = "time";
        
        public static PasswordHistoryRam Load(this PasswordHistoryRam data, JObject json)
        {
            data.Value = json.GetString(value);
            // A null reading becomes 0, which ToJson then writes back as an explicit 0.
            data.RetiredAt = json.GetLong(time) ?? 0;

            return data;
        }

        public static JObject ToJson(this PasswordHistoryRam data, JObject json = null)
        {
            json = json ?? new JObject();

            json[value] = data.Value ?? "";
            json[time] = data.RetiredAt;

            return json;
        }
    }
}
