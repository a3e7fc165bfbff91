/*
 * Holds the name, method, id and action of a form, filled from JSON by the Load extension when
 * json is given.
 */
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Jsons;

namespace TalroNix.OnePassword
{
    public sealed class HtmlFormRam
    {
        public string Name;
        public string Method;
        public string Id;
        public string Action;

        public HtmlFormRam()
        {
        }

        public HtmlFormRam(JObject json)
        {
            if (json != null) this.Load(json);
        }
    }
}
