/*
 * Maps a DetailRam to and from its JSON form. Load reads the two text values and fills three lists
 * by loading each array element into a fresh item. It loads the optional htmlForm and
 * documentAttributes objects only when they are present. Save writes back only populated values
 * and passes nested items to their own Save or ToJson extensions.
 */
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.Rams;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace TalroNix.OnePassword.Jsons
{
    public static class DetailJson
    {
        private const string password = "password";
        private const string notesPlain = "notesPlain";
        private const string passwordHistory = "passwordHistory";
        private const string fields = "fields";
        private const string htmlForm = "htmlForm";
        private const string documentAttributes = "documentAttributes";
        private const string sections = "sections";

        public static DetailRam Load(this DetailRam ram, JObject json)
        {
            ram.Password = json.GetString(password);
            ram.Notes = json.GetString(notesPlain);

            // AddRange appends to the existing lists, so loading into a DetailRam that already
            // holds entries keeps those entries and adds the new ones after them.
            ram.PasswordHistory.AddRange(json.GetArray<JObject>(passwordHistory).Select(x => new PasswordHistoryRam().Load(x)));
            ram.LoginFields.AddRange(json.GetArray<JObject>(fields).Select(x => new LoginFieldRam().Load(x)));
            ram.Sections.AddRange(json.GetArray<JObject>(sections).Select(x => new SectionRam().Load(x)));

            // A missing key or a non-object value leaves HtmlForm and DocumentAttributes holding
            // whatever they held before.
            if (json[htmlForm] is JObject htmlFormJson)
                ram.HtmlForm = new HtmlFormRam().Load(htmlFormJson);
            if(json[documentAttributes] is JObject documentAttributesJson)
                ram.DocumentAttributes = new DocumentAttributesRam().Load(documentAttributesJson);

            return ram;
        }

        public static JObject Save(this DetailRam ram, JObject json = null)
        {
            json = json ?? new JObject();
                        
            // Empty or absent values are skipped rather than written as empty, so in a passed-in
            // object any existing keys for them stay as they were.
            if (!ram.Password.IsNullOrEmpty())
                json[password] = ram.Password;
            if (!ram.Notes.IsNullOrEmpty())
                json[notesPlain] = ram.Notes;
            if (ram.PasswordHistory.Count > 0)
                json[passwordHistory] = new JArray(ram.PasswordHistory.OrderByDescending(x => x.RetiredAt).Select(x => x.ToJson()));
            if (ram.LoginFields.Count > 0)
                json[fields] = new JArray(ram.LoginFields.Select(x => x.Save()));
            if (ram.Sections.Count > 0)
                json[sections] = new JArray(ram.Sections.Select(x => x.Save()));
            if (ram.HtmlForm != null)
                json[htmlForm] = ram.HtmlForm.Save(json[htmlForm] as JObject);
            if (ram.DocumentAttributes != null)
                json[documentAttributes] = ram.DocumentAttributes.Save(json[documentAttributes] as JObject);

            return json;
        }

    }

}
