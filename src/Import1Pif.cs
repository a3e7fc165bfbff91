/*
 * Converts a text of separator-joined JSON records into encrypted item rows for one vault and
 * passes them to a bulk database import. Run parses every record, first collects the folder
 * records into a dictionary keyed by uuid, then sends each record through CreateItemRow, which
 * resolves a category, fills the row metadata, and builds an overview object (CreateOverview and
 * its Load helpers) and a details object (CreateDetails). The subtitle is then derived from the
 * finished details, and both objects are encrypted with the vault key. Throughout, values come
 * from an akc-named source first and an opv-named source second, and empty strings are mostly left
 * out instead of stored. A record that yields no row is dropped with a console message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Imports 1PIF.
    /// </summary>
    sealed class Import1Pif
    {
        /// <summary>
        /// Builds the short subtitle stored as "ainfo" from a details object shaped by
        /// CreateDetails, choosing the rule by category uuid. Returns null when the chosen source
        /// value is absent, so the caller can remove the key.
        /// </summary>
        public static string GetAdditionalInfoFromDetails(WorkspaceCategory category, JObject details)
        {
            switch (category.CategoryUuid)
            {
                case "001": case "005":
                    // The JSONPath searches recursively under "fields" for entries whose
                    // designation is username and takes the first one's value. If there is no
                    // match, FirstOrDefault yields null and the result is null.
                    return details.SelectTokens("fields..[?(@.designation=='username')].value").FirstOrDefault()?.ToString();
                case "002":
                    var ccnum = details.SelectTokens("sections..fields[?(@.n=='ccnum')].v").FirstOrDefault()?.ToString();
                    // The number is masked only when it is longer than 8 characters, keeping its
                    // first four and last four characters. For example, "123456789" becomes "1234
                    // **** 6789", while an 8-character value is returned unmasked.
                    if (ccnum?.Length > 8) ccnum = ccnum.Remove(4) + " **** " + ccnum.Substring(ccnum.Length - 4); // e.g. 4111 **** 1111
                    return ccnum;
                case "003":
                    var notesPlain = Json.GetString(details, "notesPlain");
                    if (notesPlain == null) return null;
                    // Takes the first line of the notes, capped at 80 characters. For example,
                    // "Hello\nWorld" gives IndexOf 5, so the result is "Hello". A 200-character
                    // note with no newline gives the first 80 characters.
                    var length = notesPlain.IndexOf('\n');
                    if (length < 0) length = notesPlain.Length;
                    else length = Math.Min(length, notesPlain.Length);
                    length = Math.Min(80, length);
                    return notesPlain.Length <= length ? notesPlain : notesPlain.Substring(0, length);
                case "100":
                    // The product version field supplies the subtitle.
                    return details.SelectTokens("sections..fields[?(@.n=='product_version')].v").FirstOrDefault()?.ToString();
                case "006":
                    var documentAttributes = details["documentAttributes"] as JObject;
                    var unencryptedSize = Json.GetLong(documentAttributes, "unencryptedSize");
                    // The byte count is shown in kilobytes with culture-dependent group separators
                    // and no decimals. For example, 2048 gives "2 KB" and 1048576 gives "1,024 KB"
                    // under an English culture.
                    if (unencryptedSize != null) return string.Format("{0:n0} KB", unencryptedSize.Value / 1024.0);
                    return null;
                case "004":
                    // string.Join treats a null element as empty. A first name "Ann" with no last
                    // name therefore gives "Ann " with a trailing space, and if both are missing
                    // the result is a single space rather than null.
                    return string.Join(" ", details.SelectTokens("sections..fields[?(@.n=='firstname')].v").FirstOrDefault(),
                                            details.SelectTokens("sections..fields[?(@.n=='lastname')].v").FirstOrDefault());
                default:
                    var subtitle = category?.Subtitle;
                    // For unlisted categories, the category's Subtitle names a section field "n"
                    // whose "v" becomes the subtitle. A blank or missing Subtitle yields null.
                    return !string.IsNullOrWhiteSpace(subtitle) ? details.SelectTokens(string.Format("sections..fields[?(@.n=='{0}')].v", subtitle)).FirstOrDefault()?.ToString() : null;
            }
        }

        /// <summary>
        /// Clamps into the range 0 to int.MaxValue - 1. For example, -5 becomes 0 and 5000000000
        /// becomes 2147483646, so the value also fits an int.
        /// </summary>
        public static long CorrectFavoriteIndex(long favoriteIndex)
        {
            return Math.Max(0, Math.Min(int.MaxValue - 1, favoriteIndex));
        }

        /// <summary>
        /// Parses and converts every record, then starts the database import and returns its task.
        /// A null vault key throws ArgumentNullException. Null input returns a completed task
        /// without touching the database.
        /// </summary>
        public Task Run(WorkspaceVault vault, SymmetricKey vaultKey, string input)
        {
            if (vaultKey == null) throw new ArgumentNullException(nameof(vaultKey));
            if (input == null) return Task.CompletedTask;

            var stopwatch = Stopwatch.StartNew();

            // Each record in the input is delimited by this fixed separator string.
            // RemoveEmptyEntries drops the empty pieces around leading, trailing or doubled
            // separators before parsing.
            var entries = input.Split(new[] { "***5642bee8-a5ff-11dc-8314-0800200c9a66***" }, StringSplitOptions.RemoveEmptyEntries);
            var jsons = entries.Select(s => Json.TryParse(s)).ToList();

            // Builds the folder lookup that CreateItemRow's tag callback walks, so it must exist
            // before any rows are made. Only records whose typeName is system.folder.Regular and
            // that have a uuid are included. ToDictionary throws ArgumentException if two folders
            // share a uuid.
            var folders = jsons.Where(json => Json.GetString(json, "typeName") == "system.folder.Regular")
                               .Select(json => new { json, uuid = Json.GetString(json, "uuid") })
                               .Where(a => a.uuid != null)
                               .Select(a => new Folder { Uuid = a.uuid, ParentUuid = Json.GetString(a.json, "folderUuid"), Title = Json.GetString(a.json, "title") })
                               .ToDictionary(x => x.Uuid);

            // Every parsed record, folder records included, is offered to CreateItemRow. Records
            // it rejects come back null and are filtered out here. The category lookup is passed
            // as a delegate, so CreateItemRow does not depend on the workspace account.
            var rows = jsons.Select(json => new { json, itemRow = CreateItemRow(vault.VaultId, vaultKey, json, folders, vault.WorkspaceAccount.TryGetCategory) })
                            .Where(a => a.itemRow != null)
                            .Select(a => a.itemRow)
                            .ToList();

            // The timing logged below covers parsing and encryption only; the caller awaits the
            // returned database write.
            var import = The.Database.ImportItemsAsync("importing 1PIF", vault.VaultId, rows);

            // The entry count includes records that produced no row, so the two numbers differ by
            // the number of skipped records.
            The.Console.Info($"Found {entries.Length:n0} entries, created {rows.Count:n0} from it in {stopwatch.ElapsedMilliseconds}ms.");
            return import;
        }

        /// <summary>
        /// Builds the plain overview object from up to four sources, preferring akcOverview and
        /// falling back to openContents and then opvOverview for each value. The "ainfo" copied
        /// here is later replaced or removed by CreateItemRow. addTags runs after the source tags
        /// are gathered and before they are written, so the caller can extend the list.
        /// </summary>
        public static JObject CreateOverview(JObject akcOverview, JObject openContents, JObject opvOverview, JObject akcDetails, Action<List<string>> addTags)
        {
            var overview = new JObject();

            Json.AddNonEmptyString(overview, "title", Json.GetString(akcOverview, "title") ?? Json.GetString(opvOverview, "title"));
            Json.AddNonEmptyString(overview, "ainfo", Json.GetString(opvOverview, "ainfo"));
            Json.AddNonEmptyString(overview, "presentationCategoryUUID", Json.GetString(akcOverview, "presentationCategoryUUID"));

            LoadPasswordStrength(akcOverview, opvOverview, overview);
            LoadUrls(akcOverview, openContents, akcDetails, opvOverview, overview);

            Json.AddNonEmptyString(overview, "scope", Json.GetString(openContents, "scope"));
            Json.AddNonEmptyString(overview, "autosubmit", Json.GetString(openContents, "autosubmit"));

            LoadTags(openContents, opvOverview, overview, addTags);
            LoadTraits(akcOverview, overview);
            LoadCustomGroup(akcOverview, overview);

            return overview;
        }

        /// <summary>
        /// Builds the plain details object for one item. A null category throws
        /// ArgumentNullException because several steps branch on its uuid. For category "005",
        /// "password" is always written, with an empty string when neither source has one. Sections
        /// are loaded before fields, and for category "001" an htmlForm object is always written,
        /// even when it is empty.
        /// </summary>
        public static JObject CreateDetails(WorkspaceCategory category, JObject akcDetails, JObject opvDetails)
        {
            if (category == null) throw new ArgumentNullException(nameof(category));

            var details = new JObject();

            Json.AddNonEmptyString(details, "notesPlain", Json.GetString(akcDetails, "notesPlain") ?? Json.GetString(opvDetails, "notesPlain"));
            if (category.CategoryUuid == "005") details["password"] = Json.GetString(akcDetails, "password") ?? Json.GetString(opvDetails, "password") ?? "";

            LoadPasswordHistory(details, akcDetails, opvDetails);
            LoadSections(category, details, akcDetails, opvDetails);
            LoadFields(details, akcDetails, opvDetails);
            LoadHtmlForm(/*createEmpty:*/category.CategoryUuid == "001", details, akcDetails, opvDetails);

            // Icons and document attributes are taken as a whole object from the first source that
            // has one. Nothing is merged across the two sources.
            var icons = akcDetails?["icons"] as JObject ?? opvDetails?["icons"] as JObject;
            if (icons != null) details["icons"] = icons;

            var documentAttributes = akcDetails?["documentAttributes"] as JObject ?? opvDetails?["documentAttributes"] as JObject;
            if (documentAttributes != null) details["documentAttributes"] = documentAttributes;

            return details;
        }

        private static void LoadPasswordStrength(JObject akcOverview, JObject opvOverview, JObject overview)
        {
            // "ps" is copied as a number only when one of the sources provides it. Otherwise the
            // key stays absent.
            var ps = Json.GetLong(akcOverview, "ps") ?? Json.GetLong(opvOverview, "ps");
            if (ps != null) overview["ps"] = ps.Value;
        }

        /// <summary>
        /// Builds "url" and the "URLs" list. The primary URL comes from the akcOverview location,
        /// then the openContents location, then the opvOverview url. The list entries come from
        /// secureContents first and opvOverview second.
        /// </summary>
        private static void LoadUrls(JObject akcOverview, JObject openContents, JObject secureContents, JObject opvOverview, JObject overview)
        {
            var primaryUrl = Json.GetString(akcOverview, "location") ?? Json.GetString(openContents, "location") ?? Json.GetString(opvOverview, "url");

            var itemUrls = new List<ItemUrl>();
            // Entries from secureContents are mapped field by field. Entries from opvOverview go
            // through ItemUrl's JObject constructor.
            itemUrls.AddRange(Json.GetArray<JObject>(secureContents, "URLs").Select(x => new ItemUrl { Url = Json.GetString(x, "url"), Label = Json.GetString(x, "label") }));
            itemUrls.AddRange(Json.GetArray<JObject>(opvOverview, "URLs").Select(x => new ItemUrl(x)));

            // When no primary URL exists, the first listed URL takes its place, which may still be
            // null. Otherwise the primary URL is appended with the label "website" if the list
            // lacks it, so the list always contains the primary.
            if (string.IsNullOrEmpty(primaryUrl))
            {
                primaryUrl = itemUrls.FirstOrDefault()?.Url;
            }
            else
            {
                if (!itemUrls.Any(x => x.Url == primaryUrl))
                {
                    itemUrls.Add(new ItemUrl { Url = primaryUrl, Label = "website" });
                }
            }

            Json.AddNonEmptyString(overview, "url", primaryUrl);
            // Entries with both url and label empty are dropped, and the rest are written with the
            // short keys "u" and "l", using "" for null. The count is checked before filtering, so
            // an all-blank list still writes an empty array.
            if (itemUrls.Count > 0) overview["URLs"] = new JArray(itemUrls.Where(x => !string.IsNullOrEmpty(x.Url) || !string.IsNullOrEmpty(x.Label)).Select(x => new JObject { ["u"] = x.Url ?? "", ["l"] = x.Label ?? "" }));
        }

        private static void LoadTags(JObject openContents, JObject opvOverview, JObject overview, Action<List<string>> addTags)
        {
            // Tags from openContents come before tags from opvOverview, and duplicates between
            // them are kept. "tags" is written only if the list is non-empty after addTags has
            // run.
            var tags = new List<string>();
            tags.AddRange(Json.GetArray<JValue>(openContents, "tags").Select(x => x.ToString()));
            tags.AddRange(Json.GetArray<JValue>(opvOverview, "tags").Select(x => x.ToString()));
            addTags(tags);
            if (tags.Count > 0) overview["tags"] = new JArray(tags);
        }

        private static void LoadTraits(JObject akcOverview, JObject overview)
        {
            // Trait values are stringified and written only when there is at least one.
            var traits = Json.GetArray<JValue>(akcOverview, "traits").Select(x => x.ToString()).ToList();
            if (traits.Count > 0) overview["traits"] = new JArray(traits);
        }

        private static void LoadCustomGroup(JObject akcOverview, JObject overview)
        {
            // Nothing is written unless presentationCategory is a JSON object. If it is, a group
            // object is always written, even when it has neither a title nor an icon name.
            if (!(akcOverview?["presentationCategory"] is JObject presentationCategory)) return;

            var group = new JObject();
            Json.AddNonEmptyString(group, "title", Json.GetString(presentationCategory, "title"));
            Json.AddNonEmptyString(group, "iconName", Json.GetString(presentationCategory, "iconName"));
            overview["presentationCategory"] = group;
        }

        /// <summary>
        /// Turns one parsed record into an ItemRow, or returns null for a null record, a type with
        /// no category uuid, or a category the lookup cannot find. Those last two cases are logged.
        /// The row gets a new short uuid rather than the record's own, and both JSON documents are
        /// encrypted before the row is returned.
        /// </summary>
        private ItemRow CreateItemRow(long vaultId, SymmetricKey vaultKey, JObject opif, Dictionary<string, Folder> folders, Func<string, WorkspaceCategory> getCategory, bool addImportedTag = true, IEnumerable<string> moreTags = null)
        {
            if (opif == null) return null;

            var typeName = Json.GetString(opif, "typeName");

            // The typeName mapping in AkcVaultImport has precedence. The record's own "category"
            // field is used only when the mapping returns null.
            var categoryUuid = AkcVaultImport.GetCategoryUuidFromTypeName(typeName) ?? Json.GetString(opif, "category");
            if (categoryUuid == null)
            {
                The.Console.Error($"Ignoring unsupported item type {typeName}.");
                return null;
            }

            var category = getCategory(categoryUuid);
            if (category == null)
            {
                The.Console.Error($"Category {categoryUuid} is not found.");
                return null;
            }

            var akcDetails = opif["secureContents"] as JObject;
            var openContents = opif["openContents"] as JObject;
            var opvOverview = opif["overview"] as JObject;

            var row = new ItemRow { Uuid = Uuid.CreateShort(), VaultId = vaultId, CategoryUuid = categoryUuid };

            // Timestamps are Unix seconds, tried as "created" and then "createdAt" (likewise for
            // updated). If both are missing, the current time is used.
            row.CreatedAt = Json.GetLong(opif, "created") ?? Json.GetLong(opif, "createdAt") ?? DateTimeOffset.Now.ToUnixTimeSeconds();
            row.UpdatedAt = Json.GetLong(opif, "updated") ?? Json.GetLong(opif, "updatedAt") ?? DateTimeOffset.Now.ToUnixTimeSeconds();
            row.Version = 0;
            // The favourite index is searched in the record, then in openContents, then as "fave",
            // and defaults to 0. It is clamped by CorrectFavoriteIndex.
            row.FaveIndex = CorrectFavoriteIndex(Json.GetLong(opif, "faveIndex") ?? Json.GetLong(openContents, "faveIndex") ?? Json.GetLong(opif, "fave") ?? 0);
            // Only a boolean true marks the row trashed. A missing or false value gives 0.
            row.Trashed = Json.GetBool(opif, "trashed") == true ? 1 : 0;
            row.Scope = "";
            row.RejectedBuildVersion = null;
            row.RejectionReason = null;
            row.ChangerUuid = "";
            row.LocalEditCount = 1;

            // The whole record is passed as akcOverview, so top-level keys such as title,
            // location, ps, traits and presentationCategory are read from the record itself.
            var overview = CreateOverview(opif, openContents, opvOverview, akcDetails,
                                          tags =>
                                          {
                                              // Add folder to tags.
                                              var folderUuid = Json.GetString(opif, "folderUuid");
                                              // Walks up the folder chain from the item's folder,
                                              // adding each folder title as a tag. For example, an
                                              // item in folder "B" whose parent is "A" gets tags
                                              // "B" and then "A". The walk stops at an unknown
                                              // uuid, a null parent, or after 50 steps, which
                                              // keeps a cyclic parent chain from looping forever.
                                              for (int i = 0; folderUuid != null && i < 50; i++)
                                              {
                                                  if (!folders.TryGetValue(folderUuid, out Folder folder)) break;
                                                  if (!tags.Contains(folder.Title)) tags.Add(folder.Title);
                                                  folderUuid = folder.ParentUuid;
                                              }

                                              // Except removes tags already present as well as
                                              // repeats within moreTags. ToList materialises the
                                              // result before AddRange changes the list that
                                              // Except reads.
                                              if (moreTags != null) tags.AddRange(moreTags.Except(tags).ToList());
                                              // The import tag uses the "g" short date-time format
                                              // of the current culture, so its text depends on the
                                              // machine's locale.
                                              if (addImportedTag) tags.Add($"imported {DateTimeOffset.Now.ToString("g")}");
                                          });

            // The record's secureContents act as the akc source and its "details" object as the
            // opv source.
            var details = CreateDetails(category, akcDetails, opif["details"] as JObject);

            // The subtitle is recomputed from the finished details by category rule. It overrides
            // the "ainfo" copied in CreateOverview, or removes it when the rule yields null.
            var additionalInfo = GetAdditionalInfoFromDetails(category, details);
            if (additionalInfo != null) overview["ainfo"] = additionalInfo; else overview.Remove("ainfo");

            // Each object is serialized without indentation, encrypted with the vault key, and
            // stored as JWE bytes.
            row.Overview = new Jwe(vaultKey.Encrypt(overview.ToString(Formatting.None))).ToJweBytes();
            row.Details = new Jwe(vaultKey.Encrypt(details.ToString(Formatting.None))).ToJweBytes();

            return row;
        }

        /// <summary>
        /// Each of the four form keys is taken from akcDetails, then top-level opvDetails, then
        /// opvDetails' own htmlForm object. The form is written when createEmpty is set or when at
        /// least one key was found.
        /// </summary>
        private static void LoadHtmlForm(bool createEmpty, JObject details, JObject akcDetails, JObject opvDetails)
        {
            var htmlForm = new JObject();
            var opvHtmlForm = opvDetails?["htmlForm"] as JObject;

            Json.AddNonEmptyString(htmlForm, "htmlName", Json.GetString(akcDetails, "htmlName") ?? Json.GetString(opvDetails, "htmlName") ?? Json.GetString(opvHtmlForm, "htmlName"));
            Json.AddNonEmptyString(htmlForm, "htmlMethod", Json.GetString(akcDetails, "htmlMethod") ?? Json.GetString(opvDetails, "htmlMethod") ?? Json.GetString(opvHtmlForm, "htmlMethod"));
            Json.AddNonEmptyString(htmlForm, "htmlID", Json.GetString(akcDetails, "htmlID") ?? Json.GetString(opvDetails, "htmlID") ?? Json.GetString(opvHtmlForm, "htmlID"));
            Json.AddNonEmptyString(htmlForm, "htmlAction", Json.GetString(akcDetails, "htmlAction") ?? Json.GetString(opvDetails, "htmlAction") ?? Json.GetString(opvHtmlForm, "htmlAction"));

            if (createEmpty || htmlForm.Count > 0) details["htmlForm"] = htmlForm;
        }

        /// <summary>
        /// Normalizes the fields of akcDetails followed by those of opvDetails. Each source entry
        /// always yields a field, because value, name and type are always set, defaulting to "".
        /// </summary>
        private static void LoadFields(JObject details, JObject akcDetails, JObject opvDetails)
        {
            bool foundUsername = false;
            bool foundPassword = false;

            var fields = new JArray();
            foreach (var opif in Json.GetArray<JObject>(akcDetails, "fields").Concat(Json.GetArray<JObject>(opvDetails, "fields")))
            {
                var field = new JObject { ["value"] = Json.GetString(opif, "value") ?? "", ["name"] = Json.GetString(opif, "name") ?? "", ["type"] = Json.GetString(opif, "type") ?? "" };
                Json.AddNonEmptyString(field, "id", Json.GetString(opif, "id"));
                var designation = Json.GetString(opif, "designation");
                // Records whether any copied field already carries the username or password
                // designation, so that the top-level values below are not added a second time.
                foundUsername = foundUsername || designation == "username";
                foundPassword = foundPassword || designation == "password";
                Json.AddNonNullString(field, "designation", designation);
                if (field.Count > 0) fields.Add(field);
            }

            // If no username field exists, a non-blank top-level username from akcDetails is
            // appended as a type T field. opvDetails is not consulted here.
            if (!foundUsername)
            {
                var username = Json.GetString(akcDetails, "username");
                if (!string.IsNullOrWhiteSpace(username)) fields.Add(new JObject { ["name"] = "username", ["designation"] = "username", ["type"] = "T", ["value"] = username });
            }

            // If no password field exists, a non-blank top-level password from akcDetails is
            // appended as a type P field in the same way.
            if (!foundPassword)
            {
                var password = Json.GetString(akcDetails, "password");
                if (!string.IsNullOrWhiteSpace(password)) fields.Add(new JObject { ["name"] = "password", ["designation"] = "password", ["type"] = "P", ["value"] = password });
            }

            if (fields.Count > 0) details["fields"] = fields;
        }

        /// <summary>
        /// First copies the source sections (akcDetails then opvDetails) with their normalized
        /// fields. Then, for the categories listed in the switch, it promotes flat top-level keys
        /// into template-shaped fields through the local helpers. A helper skips any key whose name
        /// "n" already exists in the target section, so copied source fields take precedence.
        /// </summary>
        private static void LoadSections(WorkspaceCategory category, JObject details, JObject akcDetails, JObject opvDetails)
        {
            var sections = new JArray();
            var sectionByName = new Dictionary<string, JObject>();

            foreach (var opifSection in Json.GetArray<JObject>(akcDetails, "sections").Concat(Json.GetArray<JObject>(opvDetails, "sections")))
            {
                // A section without a name gets a generated Section_ name, so it never collides
                // with a template section name.
                var sectionName = Json.GetString(opifSection, "name") ?? $"Section_{Uuid.CreateShort()}";

                var section = new JObject { ["name"] = sectionName, ["title"] = Json.GetString(opifSection, "title") ?? "" };
                sections.Add(section);
                // If two source sections share a name, both stay in the array, but the later one
                // replaces the earlier in the lookup. Helpers then add fields to the later one.
                sectionByName[sectionName] = section;

                var fields = new JArray();
                LoadSectionFields(opifSection, fields);
                if (fields.Count > 0) section["fields"] = fields;
            }

            // Looks a flat key up in akcDetails first and opvDetails second. It returns null when
            // neither has it.
            string GetKeyValue(string key) => Json.GetString(akcDetails, key) ?? Json.GetString(opvDetails, key);

            // Returns the fields array of the named section, creating the section with a localized
            // title if it is missing. A new "" section is inserted first so the main section comes
            // before the others. A section without a fields array gets one.
            JArray EnsureSection(string sectionName)
            {
                if (!sectionByName.TryGetValue(sectionName, out JObject section))
                {
                    section = new JObject { ["name"] = sectionName, ["title"] = category.LocalizeSectionTitle(sectionName) };
                    sectionByName[sectionName] = section;
                    if (sectionName == "") sections.Insert(0, section); else sections.Add(section);
                }
                var fields = section["fields"] as JArray;
                if (fields == null) section["fields"] = fields = new JArray();
                return fields;
            }

            // Reads every key first and returns early if none is present, so no empty section is
            // created. Each present key is then built from the category's section template. A key
            // is skipped and logged when its template, field template or kind is missing.
            void AddStringFields(string sectionName, string[] keys)
            {
                var values = new string[keys.Length];
                bool found = false;
                for (int i = 0; i < keys.Length; i++)
                {
                    values[i] = GetKeyValue(keys[i]);
                    found |= values[i] != null;
                }
                if (!found) return;

                var fields = EnsureSection(sectionName);
                for (var i = 0; i < keys.Length; i++)
                {
                    if (values[i] == null) continue;
                    // Skips a key that already exists in the section, for example one copied from
                    // a source section or added by an earlier helper.
                    if (fields.Children<JObject>().Any(x => Json.GetString(x, "n") == keys[i])) continue;

                    var fieldTemplate = category.GetSectionTemplate(sectionName);
                    if (fieldTemplate == null)
                    {
                        The.Console.Error($"Failed to find section template {category.CategoryUuid}/{sectionName}.");
                        continue;
                    }

                    var field = Json.GetArray<JObject>(fieldTemplate, "fields").FirstOrDefault(x => Json.GetString(x, "name") == keys[i]);
                    if (field == null)
                    {
                        The.Console.Error($"Failed to find field template {category.CategoryUuid}/{sectionName}/{keys[i]}.");
                        continue;
                    }

                    var fieldKind = Json.GetString(field, "type");
                    if (fieldKind == null)
                    {
                        The.Console.Error($"Failed to find field kind {category.CategoryUuid}/{sectionName}/{keys[i]}.");
                        continue;
                    }

                    var itemField = new JObject { ["k"] = fieldKind, ["n"] = keys[i], ["t"] = category.LocalizeFieldTitle(keys[i]) };

                    // The kinds "date" and "monthYear" store a long. For example, a value "abc"
                    // for a date template fails TryParse and is logged and skipped rather than
                    // stored as text.
                    if (IsNumberField(fieldKind))
                    {
                        long value;
                        if (!long.TryParse(values[i], out value))
                        {
                            The.Console.Error($"Failed to parse number {category.CategoryUuid}/{sectionName}/{keys[i]}.");
                            continue;
                        }
                        itemField["v"] = value;
                    }
                    else if (IsStringField(fieldKind))
                    {
                        itemField["v"] = values[i];
                    }
                    else
                    {
                        The.Console.Error($"Unsupported field kind {fieldKind} at {category.CategoryUuid}/{sectionName}/{keys[i]}.");
                        continue;
                    }

                    // Attributes, input traits and menu items are copied from the template field,
                    // not from the item.
                    if (field["attributes"] is JObject fieldAttributes) itemField["a"] = fieldAttributes;
                    if (field["inputTraits"] is JObject fieldInputTraits) itemField["inputTraits"] = fieldInputTraits;
                    if (field["menuItems"] is JArray fieldMenuItems) itemField["menuItems"] = fieldMenuItems;

                    fields.Add(itemField);
                }
            }

            // Requires integer parts in key_dd, key_mm and key_yy and stores Unix seconds for
            // 12:01:00 UTC on that day. For example, day 2, month 1, year 1970 gives 86400 + 43260
            // = 129660.
            void AddDate(string sectionName, string key)
            {
                if (!int.TryParse(GetKeyValue($"{key}_dd"), out int day) || !int.TryParse(GetKeyValue($"{key}_mm"), out int month) || !int.TryParse(GetKeyValue($"{key}_yy"), out int year)) return;

                long unixTime;
                try
                {
                    // An impossible combination such as day 31 of month 2 makes the DateTimeOffset
                    // constructor throw ArgumentOutOfRangeException. That error is logged and the
                    // field is skipped.
                    unixTime = new DateTimeOffset(year, month, day, 12, 01, 00, TimeSpan.Zero).ToUnixTimeSeconds();
                }
                catch (ArgumentOutOfRangeException)
                {
                    The.Console.Error($"Failed to parse date of {category.CategoryUuid}/{key}.");
                    return;
                }

                // The section is ensured before the duplicate check, so it can be created even
                // when the field turns out to exist already.
                var fields = EnsureSection(sectionName);
                if (fields.Children<JObject>().Any(x => Json.GetString(x, "n") == key)) return;

                var fieldTemplate = category.GetSectionTemplate(sectionName);
                if (fieldTemplate == null)
                {
                    The.Console.Error($"Failed to find section template {category.CategoryUuid}/{sectionName}.");
                    return;
                }

                var field = Json.GetArray<JObject>(fieldTemplate, "fields").FirstOrDefault(x => Json.GetString(x, "name") == key);
                if (field == null)
                {
                    The.Console.Error($"Failed to find field template {category.CategoryUuid}/{sectionName}/{key}.");
                    return;
                }

                var itemField = new JObject { ["k"] = Json.GetString(field, "type") ?? "", ["n"] = key, ["t"] = category.LocalizeFieldTitle(key), ["v"] = unixTime };

                if (field["attributes"] is JObject fieldAttributes) itemField["a"] = fieldAttributes;
                if (field["inputTraits"] is JObject fieldInputTraits) itemField["inputTraits"] = fieldInputTraits;

                fields.Add(itemField);
            }

            // Requires month 1–12 and year 0–3000. The value is stored as a zero-padded "yyyyMM"
            // string, so month 7 with year 25 gives "002507".
            void AddMonthYear(string sectionName, string key)
            {
                if (!int.TryParse(GetKeyValue($"{key}_mm"), out int month) || month < 1 || month > 12 || !int.TryParse(GetKeyValue($"{key}_yy"), out int year) || year < 0 || year > 3000) return;

                var fields = EnsureSection(sectionName);
                if (fields.Children<JObject>().Any(x => Json.GetString(x, "n") == key)) return;

                var fieldTemplate = category.GetSectionTemplate(sectionName);
                if (fieldTemplate == null)
                {
                    The.Console.Error($"Failed to find section template {category.CategoryUuid}/{sectionName}.");
                    return;
                }

                var field = Json.GetArray<JObject>(fieldTemplate, "fields").FirstOrDefault(x => Json.GetString(x, "name") == key);
                if (field == null)
                {
                    The.Console.Error($"Failed to find field template {category.CategoryUuid}/{sectionName}/{key}.");
                    return;
                }

                var itemField = new JObject { ["k"] = Json.GetString(field, "type") ?? "", ["n"] = key, ["t"] = category.LocalizeFieldTitle(key), ["v"] = $"{year:d4}{month:d2}" };

                if (field["attributes"] is JObject fieldAttributes) itemField["a"] = fieldAttributes;
                if (field["inputTraits"] is JObject fieldInputTraits) itemField["inputTraits"] = fieldInputTraits;

                fields.Add(itemField);
            }

            // Reads the fixed top-level address keys, whatever key is passed. It returns without
            // adding anything when all of them are blank.
            void AddAddress(string sectionName, string key)
            {
                string country = GetKeyValue("country");
                string zip = GetKeyValue("zip");
                string region = GetKeyValue("region");
                string state = GetKeyValue("state");
                string city = GetKeyValue("city");
                string address1 = GetKeyValue("address1");
                string address2 = GetKeyValue("address2");

                if (string.IsNullOrWhiteSpace(country) && string.IsNullOrWhiteSpace(zip) && string.IsNullOrWhiteSpace(region) && string.IsNullOrWhiteSpace(state) && string.IsNullOrWhiteSpace(city) && string.IsNullOrWhiteSpace(address1) && string.IsNullOrWhiteSpace(address2)) return;

                var fields = EnsureSection(sectionName);
                if (fields.Children<JObject>().Any(x => Json.GetString(x, "n") == key)) return;

                var fieldTemplate = category.GetSectionTemplate(sectionName);
                if (fieldTemplate == null)
                {
                    The.Console.Error($"Failed to find section template {category.CategoryUuid}/{sectionName}.");
                    return;
                }

                var field = Json.GetArray<JObject>(fieldTemplate, "fields").FirstOrDefault(x => Json.GetString(x, "name") == key);
                if (field == null)
                {
                    The.Console.Error($"Failed to find field template {category.CategoryUuid}/{sectionName}/{key}.");
                    return;
                }

                var value = new JObject();
                Json.AddNonEmptyString(value, "country", country);
                Json.AddNonEmptyString(value, "zip", zip);
                Json.AddNonEmptyString(value, "region", region);
                Json.AddNonEmptyString(value, "state", state);
                Json.AddNonEmptyString(value, "city", city);
                // string.Join treats a null line as empty, so "Main St" with no second line gives
                // "Main St\n".
                Json.AddNonEmptyString(value, "street", string.Join("\n", address1, address2));

                var itemField = new JObject { ["k"] = Json.GetString(field, "type") ?? "", ["n"] = key, ["t"] = category.LocalizeFieldTitle(key), ["v"] = value };

                if (field["attributes"] is JObject fieldAttributes) itemField["a"] = fieldAttributes;
                if (field["inputTraits"] is JObject fieldInputTraits) itemField["inputTraits"] = fieldInputTraits;

                fields.Add(itemField);
            }

            // Composes a phone value from the trimmed key_country, key_area, key_exchange and
            // key_local parts. Exchange and local together give a formatted number, local alone is
            // used as is, and otherwise the plain key value is used. Nothing is added when the
            // result is blank.
            void AddPhone(string sectionName, string key)
            {
                string country = GetKeyValue($"{key}_country")?.Trim();
                string area = GetKeyValue($"{key}_area")?.Trim();
                string exchange = GetKeyValue($"{key}_exchange")?.Trim();
                string local = GetKeyValue($"{key}_local")?.Trim();
                bool haveLocal = !string.IsNullOrEmpty(local);

                string phone;
                if (!string.IsNullOrEmpty(exchange) && haveLocal)
                {
                    var builder = new StringBuilder();
                    // For example, country 1, area 555, exchange 123 and local 4567 give "+1 (555)
                    // 123-4567". Each missing prefix part is simply left out.
                    if (!string.IsNullOrEmpty(country)) builder.Append($"+{country} ");
                    if (!string.IsNullOrEmpty(area)) builder.Append($"({area}) ");
                    builder.Append($"{exchange}-{local}");
                    phone = builder.ToString();
                }
                else if (haveLocal)
                {
                    phone = local;
                }
                else
                {
                    phone = GetKeyValue(key);
                }

                if (string.IsNullOrWhiteSpace(phone)) return;

                var fields = EnsureSection(sectionName);
                if (fields.Children<JObject>().Any(x => Json.GetString(x, "n") == key)) return;

                var fieldTemplate = category.GetSectionTemplate(sectionName);
                if (fieldTemplate == null)
                {
                    The.Console.Error($"Failed to find section template {category.CategoryUuid}/{sectionName}.");
                    return;
                }

                var field = Json.GetArray<JObject>(fieldTemplate, "fields").FirstOrDefault(x => Json.GetString(x, "name") == key);
                if (field == null)
                {
                    The.Console.Error($"Failed to find field template {category.CategoryUuid}/{sectionName}/{key}.");
                    return;
                }

                var itemField = new JObject { ["k"] = Json.GetString(field, "type") ?? "", ["n"] = key, ["t"] = category.LocalizeFieldTitle(key), ["v"] = phone };

                if (field["attributes"] is JObject fieldAttributes) itemField["a"] = fieldAttributes;
                if (field["inputTraits"] is JObject fieldInputTraits) itemField["inputTraits"] = fieldInputTraits;

                fields.Add(itemField);
            }

            // Categories not listed here keep only the copied source sections. Within a case,
            // order matters: for "002" the raw phone keys are added by AddStringFields before
            // AddPhone runs, so a raw value takes the slot and AddPhone then skips it.
            switch (category.CategoryUuid)
            {
                case "002": // BankCardItem
                    AddStringFields("", new[] { "cardholder", "type", "ccnum", "cvv" });
                    AddMonthYear("", "expiry");
                    AddMonthYear("", "validFrom");
                    AddStringFields("contactInfo", new[] { "bank", "phoneLocal", "phoneTollFree", "phoneIntl", "website" });
                    AddStringFields("details", new[] { "pin", "creditLimit", "cashLimit", "interest", "issuenumber" });
                    AddPhone("contactInfo", "phoneLocal");
                    AddPhone("contactInfo", "phoneTollFree");
                    AddPhone("contactInfo", "phoneIntl");
                    break;
                case "004": // IdentityItem
                    AddStringFields("name", new[] { "firstname", "initial", "lastname", "sex", "occupation", "company", "department", "jobtitle" });
                    AddStringFields("internet", new[] { "username", "reminderq", "remindera", "email", "website", "icq", "skype", "aim", "yahoo", "msn", "forumsig" });
                    AddDate("name", "birthdate");
                    AddAddress("address", "address");
                    AddPhone("address", "defphone");
                    AddPhone("address", "homephone");
                    AddPhone("address", "cellphone");
                    AddPhone("address", "busphone");
                    break;
                case "101": // BankAccountItem
                    AddStringFields("", new[] { "bankName", "owner", "accountType", "accountTypeUK", "routingNo", "accountNo", "bankNo", "transitNo", "instNo", "clearingNo", "swift", "iban", "telephonePin" });
                    AddStringFields("branchInfo", new[] { "branchAddress" });
                    AddPhone("branchInfo", "branchPhone");
                    break;
                case "100": // SoftwareLicenseItem
                    AddStringFields("", new[] { "product_version", "reg_code" });
                    AddStringFields("customer", new[] { "reg_name", "reg_email", "company" });
                    AddStringFields("publisher", new[] { "download_link", "publisher_name", "publisher_website", "retail_price", "support_email" });
                    AddDate("order", "order_date");
                    AddStringFields("order", new[] { "order_number", "order_total" });
                    break;
                case "102": // DatabaseItem
                     AddStringFields("", new[] { "database_type", "hostname", "port", "database", "username", "password", "sid", "alias", "options" });
                     break;
                case "103": // DriversLicenseItem
                    AddStringFields("", new[] { "fullname", "address", "sex", "height", "number", "class", "conditions", "state", "country" });
                    AddDate("", "birthdate");
                    AddDate("", "expiry_date");
                    break;
                case "104": // OutdoorLicenseItem
                    AddStringFields("", new[] { "name", "game", "quota", "state", "country" });
                    AddDate("", "valid_from");
                    AddDate("", "expires");
                    break;
                case "105": // MembershipItem
                    AddStringFields("", new[] { "org_name", "website", "phone", "member_name", "membership_no", "pin" });
                    AddMonthYear("", "member_since");
                    AddMonthYear("", "expiry_date");
                    break;
                case "106": // PassportItem
                    AddStringFields("", new[] { "type", "issuing_country", "number", "fullname", "sex", "nationality", "issuing_authority", "birthplace" });
                    AddDate("", "birthdate");
                    AddDate("", "issue_date");
                    AddDate("", "expiry_date");
                    break;
                case "107": // RewardsProgramItem
                    AddStringFields("", new[] { "company_name", "member_name", "membership_no", "pin" });
                    AddStringFields("extra", new[] { "additional_no", "member_since", "website" });
                    AddPhone("extra", "customer_service_phone");
                    AddPhone("extra", "reservations_phone");
                    break;
                case "108": // SSNItem
                    AddStringFields("", new[] { "name", "number" });
                    break;
                case "109": // RouterItem
                    AddStringFields("", new[] { "name", "password", "server", "airport_id", "network_name", "wireless_security", "wireless_password", "disk_password" });
                    break;
                case "110": // ServerItem
                    AddStringFields("", new[] { "url", "username", "password" });
                    AddStringFields("admin_console", new[] { "admin_console_url", "admin_console_username", "admin_console_password" });
                    AddStringFields("hosting_provider_details", new[] { "name", "website", "support_contact_url", "support_contact_phone" });
                    break;
                case "111": // EmailAccountItem
                    AddStringFields("", new[] { "pop_type", "pop_username", "pop_server", "pop_port", "pop_password", "pop_security", "pop_authentication" });
                    AddStringFields("SMTP", new[] { "smtp_server", "smtp_port", "smtp_username", "smtp_password", "smtp_security", "smtp_authentication" });
                    AddStringFields("Contact Information", new[] { "provider", "provider_website" });
                    AddPhone("Contact Information", "phone_local");
                    AddPhone("Contact Information", "phone_tollfree");
                    break;
            }

            // "sections" is written only when at least one section was copied or created.
            if (sections.Count > 0) details["sections"] = sections;
        }

        /// <summary>
        /// Normalizes each source section field. An address value is rebuilt with five string keys
        /// defaulting to "". String kinds keep a non-empty string, number kinds a long, and any
        /// other kind, including a missing one, a deep copy of the raw value. Every field gets a
        /// name, generated if absent, so every source field is kept.
        /// </summary>
        private static void LoadSectionFields(JObject opifSection, JArray fields)
        {
            foreach (var opifField in Json.GetArray<JObject>(opifSection, "fields"))
            {
                var field = new JObject();

                var fieldKind = Json.GetString(opifField, "k");

                if (fieldKind == "address")
                {
                    // An address whose "v" is not an object gets no value at all.
                    if (opifField["v"] is JObject opifValue)
                    {
                        field["v"] = new JObject { ["street"] = Json.GetString(opifValue, "street") ?? "", ["city"] = Json.GetString(opifValue, "city") ?? "", ["country"] = Json.GetString(opifValue, "country") ?? "", ["zip"] = Json.GetString(opifValue, "zip") ?? "", ["state"] = Json.GetString(opifValue, "state") ?? "" };
                    }
                }
                else if (IsStringField(fieldKind))
                {
                    Json.AddNonEmptyString(field, "v", Json.GetString(opifField, "v"));
                }
                else if (IsNumberField(fieldKind))
                {
                    var value = Json.GetLong(opifField, "v");
                    if (value != null) field["v"] = value;
                }
                else
                {
                    var value = opifField["v"];
                    if (value != null) field["v"] = value.DeepClone();
                }

                Json.AddNonEmptyString(field, "k", fieldKind);

                var name = Json.GetString(opifField, "n") ?? $"Field_{Uuid.CreateShort()}";
                field["n"] = name;

                Json.AddNonEmptyString(field, "t", Json.GetString(opifField, "t"));

                LoadAttributes(opifField, field);

                if (field.Count > 0) fields.Add(field);
            }
        }

        /// <summary>
        /// Lists the field kinds whose values are kept as strings. A null or unknown kind matches
        /// neither this nor IsNumberField.
        /// </summary>
        private static bool IsStringField(string k)
        {
            return k == "concealed" ||
                   k == "string" ||
                   k == "cctype" ||
                   k == "email" ||
                   k == "menu" ||
                   k == "gender" ||
                   k == "phone" ||
                   k == "URL" ||
                   k == "reference";
        }

        private static bool IsNumberField(string k)
        {
            return k == "date" || k == "monthYear";
        }

        /// <summary>
        /// Copies only five known attribute keys and the input traits. Other attributes are
        /// dropped, and "a" is written only when something was kept.
        /// </summary>
        private static void LoadAttributes(JObject opifField, JObject field)
        {
            var opifAttributes = opifField["a"] as JObject;
            if (opifAttributes == null) return;

            var attributes = new JObject();

            Json.AddNonEmptyString(attributes, "guarded", Json.GetString(opifAttributes, "guarded"));
            Json.AddNonEmptyString(attributes, "clipboardFilter", Json.GetString(opifAttributes, "clipboardFilter"));
            Json.AddNonEmptyString(attributes, "multiline", Json.GetString(opifAttributes, "multiline"));
            Json.AddNonEmptyString(attributes, "generate", Json.GetString(opifAttributes, "generate"));
            Json.AddNonEmptyString(attributes, "filterCategoryUUID", Json.GetString(opifAttributes, "filterCategoryUUID"));

            LoadInputTraits(opifAttributes, attributes);

            if (attributes.Count > 0) field["a"] = attributes;
        }

        /// <summary>
        /// Keeps only keyboard, autocorrection and autocapitalization, and writes inputTraits only
        /// when at least one is present.
        /// </summary>
        private static void LoadInputTraits(JObject opifAttributes, JObject attributes)
        {
            var opifInputTraits = opifAttributes["inputTraits"] as JObject;
            if (opifInputTraits == null) return;

            var inputTraits = new JObject();

            Json.AddNonEmptyString(inputTraits, "keyboard", Json.GetString(opifInputTraits, "keyboard"));
            Json.AddNonEmptyString(inputTraits, "autocorrection", Json.GetString(opifInputTraits, "autocorrection"));
            Json.AddNonEmptyString(inputTraits, "autocapitalization", Json.GetString(opifInputTraits, "autocapitalization"));

            if (inputTraits.Count > 0) attributes["inputTraits"] = inputTraits;
        }

        /// <summary>
        /// Appends the history from akcDetails and then from opvDetails without removing
        /// duplicates. A missing time becomes 0, and a missing value stays null in the output.
        /// </summary>
        private static void LoadPasswordHistory(JObject details, JObject akcDetails, JObject opvDetails)
        {
            var passwordHistory = new List<PasswordHistory>();
            passwordHistory.AddRange(Json.GetArray<JObject>(akcDetails, "passwordHistory").Select(x => new PasswordHistory { Value = Json.GetString(x, "value"), Time = Json.GetLong(x, "time") ?? 0 }));
            passwordHistory.AddRange(Json.GetArray<JObject>(opvDetails, "passwordHistory").Select(x => new PasswordHistory { Value = Json.GetString(x, "value"), Time = Json.GetLong(x, "time") ?? 0 }));

            if (passwordHistory.Count > 0)
            {
                details["passwordHistory"] = new JArray(passwordHistory.Select(x => new JObject { ["value"] = x.Value, ["time"] = x.Time }));
            }
        }

        /// <summary>
        /// Holds one password history entry between reading the sources and writing the JSON array.
        /// </summary>
        struct PasswordHistory
        {
            public string Value;
            public long Time;
        }
    }
}
