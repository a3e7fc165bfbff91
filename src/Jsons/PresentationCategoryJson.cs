/*
 * Copies a presentation category's title and icon name between the ram and JSON; Save writes null
 * strings as empty ones, so both keys are always present, and other keys in a passed object are
 * kept.
 */
namespace TalroNix.OnePassword.Jsons
{
    using Newtonsoft.Json.Linq;
    using OnePassword;
    using OnePassword.Framework;
    using OnePassword.Rams;

    public static class PresentationCategoryJson
    {
        public static PresentationCategoryRam Load(this PresentationCategoryRam ram, JObject json)
        {
            ram.Title = json.GetString("title");
            ram.IconName = json.GetString("iconName");

            return ram;
        }

        public static JObject Save(this PresentationCategoryRam ram, JObject json = null)
        {
            json = json ?? new JObject();

            json["title"] = ram.Title ?? "";
            json["iconName"] = ram.IconName ?? "";

            return json;
        }
    }
}
