/*
 * Copies a login field's name, value, type and designation between LoginFieldRam and JSON.
 */
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.Rams;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.Jsons
{
    public static class LoginFieldJson
    {
        private const string name = "name";
        private const string value = "value";
        private const string type = "type";
        private const string designation = "designation";

        public static LoginFieldRam Load(this LoginFieldRam ram, JObject json)
        {
            ram.Name = json.GetString(name);
            ram.Value = json.GetString(value);
            ram.Type = json.GetString(type);
            ram.Designation = json.GetString(designation);

            return ram;
        }

        public static JObject Save(this LoginFieldRam ram, JObject json = null)
        {
            json = json ?? new JObject();

            // Name, value and type are always written, as empty when null. Designation is written
            // only when non-empty, so an existing designation key in a passed-in object survives a
            // blank value.
            json[name] = ram.Name ?? "";
            json[value] = ram.Value ?? "";
            json[type] = ram.Type ?? "";
            if (!ram.Designation.IsNullOrEmpty()) json[designation] = ram.Designation;

            return json;
        }
    }
}
