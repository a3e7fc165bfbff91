/*
 * Maps an item overview between an OverviewRam and its JSON object in both directions, and hands
 * the nested parts (icon, presentation category, each URL) to their own Load and Save extensions.
 * Load reads each key into the ram and maps unrecognised enum strings to a default. Save writes
 * into a caller-supplied object or a new one, so keys it does not handle survive. It removes keys
 * whose ram value is empty or default, so a reused object keeps no stale entries.
 */
namespace TalroNix.OnePassword.Jsons
{
    using System;
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using OnePassword.Framework;
    using OnePassword.Rams;

    public static class OverviewJson
    {
        public static OverviewRam Load(this OverviewRam ram, JObject json)
        {
            ram.Title = json.GetString("title");
            ram.AdditionalInfo = json.GetString("ainfo");
            ram.PrimaryUrl = json.GetString("url");
            ram.PresentationCategoryUuid = json.GetString("presentationCategoryUUID");

            // Clamps before the byte cast so the cast only ever sees 0 to 100: 150 gives 100, -5
            // gives 0, and a null reading gives 0.
            ram.PasswordStrength = (byte)Math.Min(100, Math.Max(0, json.GetLong("ps") ?? 0));

            JObject icons;
            JObject icon;
            // The icon lives two levels down, under "icons" then "detail"; if either level is
            // missing or not an object, Icon keeps whatever it already held.
            if ((icons = json["icons"] as JObject) != null
                && (icon = icons["detail"] as JObject) != null)
            {
                ram.Icon = new IconRam().Load(icon);
            }

            JObject presentationCategory;
            if ((presentationCategory = json["presentationCategory"] as JObject) != null)
            {
                ram.PresentationCategory = new PresentationCategoryRam().Load(presentationCategory);
            }

            // AddRange appends, so loading into a ram whose lists already hold items adds to them
            // rather than replacing them.
            ram.Urls.AddRange(json.GetArray<JObject>("URLs").Select(x => new UrlRam().Load(x)));
            // Tag and trait entries that are not JSON strings are dropped rather than converted.
            ram.Tags.AddRange(json.GetArray<JToken>("tags").Where(t => t.Type == JTokenType.String).Select(t => t.ToString()));
            ram.Traits.AddRange(json.GetArray<JToken>("traits").Where(t => t.Type == JTokenType.String).Select(t => t.ToString()));

            // Matching is case-sensitive; a missing key or any other spelling, such as "always",
            // becomes Scopes.Default.
            switch (json.GetString("scope"))
            {
                case "Always": ram.Scope = Scopes.Always; break;
                case "BasicAuth": ram.Scope = Scopes.BasicAuth; break;
                case "Never": ram.Scope = Scopes.Never; break;
                default: ram.Scope = Scopes.Default; break;
            }

            // These spellings are lower-case, unlike scope, and anything else becomes
            // Autosubmits.Default.
            switch (json.GetString("autosubmit"))
            {
                case "always": ram.Autosubmit = Autosubmits.Always; break;
                case "never": ram.Autosubmit = Autosubmits.Never; break;
                default: ram.Autosubmit = Autosubmits.Default; break;
            }

            return ram;
        }

        public static JObject Save(this OverviewRam ram, JObject json = null)
        {
            json = json ?? new JObject();

            // Null strings are written as empty strings, so these keys are always present after
            // saving.
            json["title"] = ram.Title ?? "";
            json["ainfo"] = ram.AdditionalInfo ?? "";
            json["url"] = ram.PrimaryUrl ?? "";
            // URLs is written even when the list is empty, unlike tags and traits.
            json["URLs"] = new JArray(ram.Urls.Select(x => x.Save()));
            json["ps"] = ram.PasswordStrength;

            if (ram.Icon != null)
                json["icons"] = new JObject { ["detail"] = ram.Icon.Save() };
            else
                json.Remove("icons");

            if (ram.Tags.Count > 0)
                json["tags"] = new JArray(ram.Tags);
            else
                json.Remove("tags");

            if (ram.Traits.Count > 0)
                json["traits"] = new JArray(ram.Traits);
            else
                json.Remove("traits");

            if (!ram.PresentationCategoryUuid.IsNullOrEmpty())
                json["presentationCategoryUUID"] = ram.PresentationCategoryUuid;
            else
                json.Remove("presentationCategoryUUID");

            if (ram.PresentationCategory != null)
                json["presentationCategory"] = ram.PresentationCategory.Save();
            else
                json.Remove("presentationCategory");

            switch (ram.Scope)
            {
                case Scopes.Always:
                    json["scope"] = "Always";
                    break;
                case Scopes.Never:
                    json["scope"] = "Never";
                    break;
                case Scopes.BasicAuth:
                    json["scope"] = "BasicAuth";
                    break;
                // Default removes the key, which Load reads back as Default, so the value survives
                // a round trip.
                default:
                    json.Remove("scope");
                    break;
            }

            switch (ram.Autosubmit)
            {
                case Autosubmits.Always:
                    json["autosubmit"] = "always";
                    break;
                case Autosubmits.Never:
                    json["autosubmit"] = "never";
                    break;
                default:
                    json.Remove("autosubmit");
                    break;
            }

            return json;
        }
    }
}
