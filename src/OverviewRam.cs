using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// An item overview read from its JSON. Save writes the read values back into a copy of that
    /// JSON, so keys this class does not read (icons, password strength, ...) are kept.
    /// </summary>
    internal sealed class OverviewRam
    {
        /// <summary>
        /// The overview a new item starts from before its category fills it in.
        /// </summary>
        public static JObject DefaultJson => new JObject { ["title"] = "" };

        private readonly JObject Json;

        public string Title;
        public string AdditionalInfo;
        public string PrimaryUrl;
        public readonly List<ItemUrl> Urls = new List<ItemUrl>();
        public readonly List<string> Tags = new List<string>();
        public Scopes Scope;
        public AutoSubmits Autosubmit;

        /// <summary>
        /// A null json gives an empty overview.
        /// </summary>
        public OverviewRam(JObject json)
        {
            Json = json;
            Title = json.GetString("title");
            AdditionalInfo = json.GetString("ainfo");
            PrimaryUrl = json.GetString("url");
            Urls.AddRange(json.GetArray<JObject>("URLs").Select(x => new ItemUrl(x)));
            Tags.AddRange(json.GetArray<JValue>("tags").Select(x => x.ToString()));
            switch (json.GetString("scope"))
            {
                case "Always": Scope = Scopes.Always; break;
                case "BasicAuth": Scope = Scopes.BasicAuth; break;
                case "Never": Scope = Scopes.Never; break;
                default: Scope = Scopes.Default; break;
            }
            switch (json.GetString("autosubmit"))
            {
                case "always": Autosubmit = AutoSubmits.Always; break;
                case "never": Autosubmit = AutoSubmits.Never; break;
                default: Autosubmit = AutoSubmits.Default; break;
            }
        }

        /// <summary>
        /// The text an item search is matched against: title, additional info, URLs and tags, one
        /// per line.
        /// </summary>
        public string GetAllText()
        {
            var allTextBuilder = new AllTextBuilder();
            allTextBuilder.Add(Title);
            allTextBuilder.Add(AdditionalInfo);
            allTextBuilder.Add(PrimaryUrl);
            foreach (var url in Urls)
            {
                allTextBuilder.Add(url.Url);
            }
            foreach (var tag in Tags)
            {
                allTextBuilder.Add(tag);
            }
            return allTextBuilder.ToString();
        }

        /// <summary>
        /// This overview wins and lose is folded into it: values this one lacks are taken from lose,
        /// and lose's URLs and tags that this one does not have are added.
        /// </summary>
        public void Merge(OverviewRam lose)
        {
            if (string.IsNullOrEmpty(Title)) Title = lose.Title;
            if (string.IsNullOrEmpty(AdditionalInfo)) AdditionalInfo = lose.AdditionalInfo;
            if (string.IsNullOrEmpty(PrimaryUrl)) PrimaryUrl = lose.PrimaryUrl;
            if (Scope == Scopes.Default) Scope = lose.Scope;
            if (Autosubmit == AutoSubmits.Default) Autosubmit = lose.Autosubmit;
            Urls.AddRange(lose.Urls.Where(x => Urls.All(y => y.Url != x.Url)));
            Tags.AddRange(lose.Tags.Where(x => !Tags.Contains(x)));
        }

        /// <summary>
        /// Writes into json, or into a copy of the JSON this overview was read from. Empty optional
        /// values remove their keys.
        /// </summary>
        public JObject Save(JObject json = null)
        {
            json = json ?? (JObject)Json?.DeepClone() ?? new JObject();

            json["title"] = Title ?? "";
            SetOrRemove(json, "ainfo", AdditionalInfo);
            SetOrRemove(json, "url", PrimaryUrl);
            if (Urls.Count > 0)
                json["URLs"] = new JArray(Urls.Select(x => new JObject { ["u"] = x.Url ?? "", ["l"] = x.Label ?? "" }));
            else
                json.Remove("URLs");
            if (Tags.Count > 0)
                json["tags"] = new JArray(Tags);
            else
                json.Remove("tags");
            SetOrRemove(json, "scope", Scope == Scopes.Default ? null : Scope.ToString());
            SetOrRemove(json, "autosubmit", Autosubmit == AutoSubmits.Default ? null : Autosubmit.ToString().ToLowerInvariant());
            return json;
        }

        private static void SetOrRemove(JObject json, string key, string value)
        {
            if (string.IsNullOrEmpty(value))
                json.Remove(key);
            else
                json[key] = value;
        }
    }
}
