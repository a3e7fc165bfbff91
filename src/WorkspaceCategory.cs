/*
 * Holds one category's display data, loaded from a database row, and builds from it a sample item
 * skeleton. Refresh copies the row's id, UUID, names and hidden flag, then parses the row's JSON.
 * From that JSON it takes the localized strings, the contents array of section templates and the
 * subtitle, and it rebuilds SampleItemDetails from those contents. Strings and Contents feed
 * LocalizeFieldTitle, LocalizeSectionTitle and GetSectionTemplate, so those give empty or null
 * results until Refresh has run. A paired ScreenCategory is created in the constructor and is
 * handed this instance.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using static TalroNix.OnePassword.Json;

// ReSharper disable once CheckNamespace
namespace TalroNix.OnePassword
{
    internal sealed class WorkspaceCategory
    {
        public ScreenCategory ScreenCategory { get; }

        public WorkspaceAccount WorkspaceAccount { get; }


        public long   CategoryId   { get; private set; }
        public string CategoryUuid { get; private set; }
        public string SingularName { get; private set; }
        public string PluralName   { get; private set; }
        public string Subtitle     { get; private set; }

        public JObject SampleItemDetails { get; private set; }
        public JArray Contents { get; private set; }


        public Dictionary<string, string> Strings { get; } = new Dictionary<string, string>();


        public WorkspaceImage CategoryImage { get; private set; }


        public bool IsHidden { get; private set; }


        /// <summary>
        /// The account is required, but the UUID may be left null. In that case the first Refresh
        /// always treats the category as new, because the row's UUID is turned into a non-null
        /// string before it is compared.
        /// </summary>
        public WorkspaceCategory(WorkspaceAccount account, string categoryUuid = null)
        {
            ScreenCategory = new ScreenCategory(this);
            WorkspaceAccount = account ?? throw new ArgumentNullException(nameof(account));
            CategoryUuid     = categoryUuid;
        }


        /// <summary>
        /// Meant to be called with each database row, since every step overwrites state. Strings is
        /// cleared first so that keys from a previous row do not survive.
        /// </summary>
        public void Refresh(CategoryRow categoryRow)
        {
            CategoryId = categoryRow.Id;

            var categoryUuid = categoryRow.Uuid ?? "";
            // Computed before the assignment below so that the image lookup at the end runs only
            // when the UUID actually changed.
            var isNewCategory = CategoryUuid != categoryUuid;
            if (isNewCategory)
            {
                CategoryUuid = categoryUuid;
            }


            var singularName = categoryRow.SingularName ?? "";
            if (SingularName != singularName)
            {
                SingularName = singularName;
            }

            var pluralName = categoryRow.PluralName ?? "";
            if (PluralName   != pluralName)
            {
                PluralName = pluralName;
            }


            IsHidden = categoryRow.IsHidden;


            JObject localization;
            // English entries are loaded first and the current UI language's entries second, so
            // the latter win. With en {"set.x":"Details"} and fr {"set.x":"Détails"} under a
            // French UI, Strings["set.x"] becomes "Détails", while keys found only in en keep
            // their English text.
            Strings.Clear();
            var categoryJson = TryParse(categoryRow.Json);
            if (categoryJson != null)
            {
                localization = categoryJson.SelectToken("attrs.localization") as JObject;
                if (localization != null)
                {
                    var enJson = localization["en"];
                    if (enJson != null)
                    {
                        foreach (var pair in enJson.OfType<JProperty>())
                        {
                            // A value that is not a scalar gives a null entry, which
                            // LocalizeFieldTitle turns into an empty string.
                            Strings[pair.Name] = (string)(pair.Value as JValue);
                        }
                    }

                    var uiLanguageJson = localization[CultureInfo.CurrentUICulture.TwoLetterISOLanguageName];
                    if (uiLanguageJson != null)
                    {
                        foreach (var pair in uiLanguageJson.OfType<JProperty>())
                        {
                            Strings[pair.Name] = (string)(pair.Value as JValue);
                        }
                    }
                }

                // Contents is null when the JSON has no attrs.contents array; GetSectionTemplate
                // and CreateSampleItemDetailsJson both allow for that.
                Contents = categoryJson.SelectToken("attrs.contents") as JArray;
                Subtitle = Json.GetString(categoryJson["attrs"] as JObject, "subtitle");
            }
            else
            {
                // Without parseable JSON, contents becomes an empty array rather than null, so the
                // sample still gets an empty sections list.
                localization = null;
                Contents     = new JArray();
                Subtitle     = "";
            }

            // Rebuilt on every refresh from the freshly parsed contents, so changes to the row's
            // JSON reach the sample.
            SampleItemDetails = CreateSampleItemDetailsJson(categoryRow.Uuid, Contents, localization);


            if (isNewCategory)
            {
                // The image is looked up again only when the UUID changed; otherwise the earlier
                // image is kept.
                CategoryImage = WorkspaceAccount.WorkspaceData.TryGetCategoryWorkspaceImage(CategoryUuid);
            }
        }


        /// <summary>
        /// Section titles live under a "set." prefix, so section "contact" reads the key
        /// "set.contact".
        /// </summary>
        public string LocalizeSectionTitle(string sectionName)
        {
            return LocalizeFieldTitle(string.Format("set.{0}", sectionName));
        }


        public string LocalizeFieldTitle(string fieldName)
        {
            // A missing key and a null value both yield an empty string, never null.
            Strings.TryGetValue(fieldName, out string localizedTitle);
            return localizedTitle ?? "";
        }


        public JObject GetSectionTemplate(string sectionName)
        {
            // Returns the first template whose "set" equals the name, or null when none matches or
            // Contents is null.
            return Contents?.Children<JObject>().FirstOrDefault(x => Json.GetString(x, "set", null) == sectionName);
        }


        /// <summary>
        /// Turns each section template into an object with name, title and fields. Each field
        /// becomes a compact object with keys k (type), v (value), n (name), a (attributes) and t
        /// (title). For three specific category UUIDs, a fixed skeleton is then merged on top.
        /// </summary>
        internal static JObject CreateSampleItemDetailsJson(string categoryUuid, JArray contentsJson, JObject localization)
        {
            var categoryJson = new JObject();

            if (contentsJson != null)
            {
                var sectionsArray = new JArray();
                categoryJson["sections"] = sectionsArray;

                foreach (var sectionJson in contentsJson.OfType<JObject>())
                {
                    var sectionSampleJson = new JObject();
                    sectionsArray.Add(sectionSampleJson);

                    sectionSampleJson["name"] = sectionJson["set"];
                    // Title preference is the English localized "set.<name>" entry, then the
                    // template's title, then its set name.
                    sectionSampleJson["title"] = localization?.SelectToken(string.Format("en.['set.{0}']", sectionJson["set"])) ?? (Json.GetString(sectionJson, "title") ?? Json.GetString(sectionJson, "set"));

                    var fieldsSampleArray = new JArray();
                    sectionSampleJson["fields"] = fieldsSampleArray;

                    var fieldsJson = sectionJson["fields"] as JArray;
                    if (fieldsJson != null)
                    {
                        foreach (var fieldJson in fieldsJson.OfType<JObject>().Select(field => field))
                        {
                            var fieldSampleJson = new JObject
                                                  {
                                                          ["k"] = fieldJson["type"] // type
                                                  };
                            switch ((string)fieldSampleJson["k"])
                            {
                                case "address":
                                case "date":
                                case "monthYear":
                                    // Keep field types that allow a JSON object for a value
                                    break;

                                default:
                                    // Any other field type uses a string for a value
                                    fieldSampleJson["v"] = "";
                                    break;
                            }
                            fieldSampleJson["n"] = fieldJson["name"]; // name


                            // Fields may optionally define "attributes" and/or "inputTraits"
                            var attributesJson = fieldJson["attributes"] as JObject;
                            if (attributesJson != null)
                            {
                                var inputTraitsJson = fieldJson["inputTraits"] as JObject;
                                if (inputTraitsJson != null)
                                {
                                    // inputTraits is nested inside the attributes object taken
                                    // from the template, so that object in Contents is altered as
                                    // well. A field without attributes carries no inputTraits into
                                    // the sample.
                                    attributesJson["inputTraits"] = inputTraitsJson;
                                }

                                fieldSampleJson["a"] = attributesJson;
                            }


                            // Same fallback order as section titles, but keyed by the bare field
                            // name.
                            fieldSampleJson["t"] = localization?.SelectToken(string.Format("en['{0}']", fieldJson["name"])) ?? (Json.GetString(fieldJson, "title") ?? Json.GetString(fieldJson, "name"));


                            fieldsSampleArray.Add(fieldSampleJson);
                        }
                    }
                }
            }

            // Merge uses Json.NET's default array handling, which concatenates. The sections built
            // above therefore stay, the skeletons' empty arrays add nothing, and scalar properties
            // such as notesPlain are added. Any other UUID, including null, returns the sample
            // unchanged.
            switch (categoryUuid)
            {
                case "001":
                    categoryJson.Merge(CreateDefaultSampleLoginJson());
                    break;

                case "005":
                    categoryJson.Merge(CreateDefaultSamplePasswordJson());
                    break;

                case "003":
                    categoryJson.Merge(CreateDefaultSampleSecureNoteJson());
                    break;
            }

            return categoryJson;
        }


        private static JObject CreateDefaultSampleLoginJson()
        {
            var sampleJson = new JObject();

            // This top-level fields array is new to the sample, which otherwise holds fields only
            // inside sections; it adds two empty fields with type codes "T" and "P".
            sampleJson["fields"] = new JArray(
                                         new JObject
                                         {
                                                 ["designation"] = "username",
                                                 ["name"]        = "username",
                                                 ["type"]        = "T",
                                                 ["value"]       = ""
                                         },
                                         new JObject
                                         {
                                                 ["designation"] = "password",
                                                 ["name"]        = "password",
                                                 ["type"]        = "P",
                                                 ["value"]       = ""
                                         }
                                 );

            sampleJson["notesPlain"] = "";

            sampleJson["sections"] = new JArray();

            return sampleJson;
        }


        private static JObject CreateDefaultSamplePasswordJson()
        {
            return new JObject
                   {
                           ["sections"]   = new JArray(),
                           ["fields"]     = new JArray(),
                           ["password"]   = "",
                           ["notesPlain"] = ""
                   };
        }


        private static JObject CreateDefaultSampleSecureNoteJson()
        {
            return new JObject
                   {
                           ["sections"]   = new JArray(),
                           ["notesPlain"] = ""
                   };
        }
    }

}
