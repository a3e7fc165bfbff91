/*
 * Copies a URL entry's label and address between UrlRam and JSON under the short keys "l" and "u".
 */
namespace TalroNix.OnePassword.Jsons
{
    using Newtonsoft.Json.Linq;
    using OnePassword.Rams;

    public static class UrlJson
    {
        public static UrlRam Load(this UrlRam ram, JObject json)
        {
            ram.Label = json.GetString("l");
            ram.Url = json.GetString("u");

            return ram;
        }

        public static JObject Save(this UrlRam ram, JObject json = null)
        {
            json = json ?? new JObject();

            // Unlike the sibling Save methods, these values are written as they are, with no
            // empty-string substitution.
            json["l"] = ram.Label;
            json["u"] = ram.Url;

            return json;
        }
    }
}
