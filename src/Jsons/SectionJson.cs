/*
 * Converts a section, with its name, title and list of fields, to and from JSON, passing each
 * field object to SectionFieldJson.Load or Save.
 */
namespace TalroNix.OnePassword.Jsons
{
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using OnePassword;
    using OnePassword.Framework;
    using OnePassword.Rams;

    public static class SectionJson
    {
        private const string name = "name";
        private const string title = "title";
        private const string fields = "fields";

        public static SectionRam Load(this SectionRam ram, JObject json)
        {
            ram.Name = json.GetString(name);
            ram.Title = json.GetString(title);
            // Fields are appended, so loading into a section that already has fields keeps those
            // as well.
            ram.Fields.AddRange(json.GetArray<JObject>(fields).Select(f => new SectionFieldRam().Load(f)));

            return ram;
        }

        public static JObject Save(this SectionRam ram, JObject json = null)
        {
            json = json ?? new JObject();

            json[name] = ram.Name ?? "";
            json[title] = ram.Title ?? "";
            
            // With no fields, the key is not written at all.
            if (ram.Fields.Count > 0)
            {
                json[fields] = new JArray(ram.Fields.Select(x => x.Save()));
            }

            return json;
        }
    }
}
