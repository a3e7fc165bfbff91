/*
 * Builds a category's localized titles, contents array and subtitle from the JSON stored in a
 * category row. The constructor does all of the parsing. English strings are loaded first, and
 * strings for the current UI language then overwrite any keys they share. Title lookups never
 * return null; a missing key gives an empty string. If the row is null or its JSON yields nothing,
 * Contents is an empty array and Subtitle is empty.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TalroNix.OnePassword.Core.LocalDatabase;

using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class Category
    {
        public Category(CategoryRow row)
        {
            Row = row;
            Uuid = Row?.Uuid;

            // A null row passes null here. Any parse that yields null takes the else branch below.
            var json = Json.TryParse(Row?.Json);
            if (json != null) {
                if (json.SelectToken("attrs.localization") is JObject localization) {
                    var en = localization["en"];
                    if (en != null)
                        foreach (var it in en.OfType<JProperty>())
                            Strings[it.Name] = (string)(it.Value as JValue);

                    // These strings are applied after the English ones, so they win for the same
                    // key. With an English UI the same values are simply written twice.
                    var userCultureName = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                    var cur = localization[userCultureName];
                    if (cur != null)
                        foreach (var it in cur.OfType<JProperty>())
                            Strings[it.Name] = (string)(it.Value as JValue);
                }


                // Unlike the else branch, this can leave Contents null when the JSON has no
                // attrs.contents array.
                Contents = json.SelectToken("attrs.contents") as JArray;
                Subtitle = (json["attrs"] as JObject)?.GetString("subtitle");
            }
            else {
                Contents = new JArray();
                Subtitle = "";
            }
        }

        private readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

        public CategoryRow Row { get; }
        public string Uuid { get; }
        public JArray Contents { get; }
        public string Subtitle { get; }

        /// <summary>
        /// Section keys carry a "set." prefix, so section "login" looks up "set.login".
        /// </summary>
        public string LocalizeSectionTitle(string sectionName) => LocalizeFieldTitle($"set.{sectionName}");

        public string LocalizeFieldTitle(string fieldName)
        {
            // A missing key, or a stored value that was not a plain JSON value, yields null here,
            // which becomes "".
            Strings.TryGetValue(fieldName, out var result);
            return result ?? "";
        }

        /// <summary>
        /// Shared instance with a null Row and Uuid, an empty Contents array and an empty Subtitle.
        /// </summary>
        public static readonly Category Empty = new Category(null);
    }
}
