using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// One labelled URL of an item overview ("u" and "l" in the overview JSON). Two instances are
    /// equal when all three values are equal, so a rebuilt list with the same URLs compares equal.
    /// </summary>
    internal sealed class ItemUrl
    {
        public string Url { get; set; }
        public string Label { get; set; }
        public string NakedDomain { get; set; }

        public ItemUrl()
        {
        }

        public ItemUrl(JObject json)
        {
            Url = Json.GetString(json, "u");
            Label = Json.GetString(json, "l");
        }

        public override bool Equals(object obj) => obj is ItemUrl other && other.Url == Url && other.Label == Label && other.NakedDomain == NakedDomain;

        public override int GetHashCode() => (Url ?? "").GetHashCode();
    }
}
