/*
 * Copies the four HTML form properties between HtmlFormRam and JSON, one key per property.
 */
using TalroNix.OnePassword.Rams;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.Jsons
{
    public static class HtmlFormJson
    {
        private const string htmlName = "htmlName";
        private const string htmlMethod = "htmlMethod";
        private const string htmlId = "htmlId";
        private const string htmlAction = "htmlAction";

        public static HtmlFormRam Load(this HtmlFormRam ram, JObject json)
        {
            ram.Name = json.GetString(htmlName);
            ram.Method = json.GetString(htmlMethod);
            ram.Id = json.GetString(htmlId);
            ram.Action = json.GetString(htmlAction);

            return ram;
        }

        public static JObject Save(this HtmlFormRam ram, JObject json = null)
        {
            json = json ?? new JObject();

            // Every key is always written, with a null property stored as an empty string, so the
            // saved object always holds all four keys.
            json[htmlName] = ram.Name ?? "";
            json[htmlMethod] = ram.Method ?? "";
            json[htmlId] = ram.Id ?? "";
            json[htmlAction] = ram.Action ?? "";

            return json;
        }
    }
}
