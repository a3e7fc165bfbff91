/*
 * Converts text input into encrypted item rows in a local vault database. The input is split into
 * JSON records on a fixed separator. Run parses every record, indexes the folder records by uuid
 * and loads the account's categories. It then hands each record to CreateItemRow, which picks a
 * category, builds an overview object through CreateOverview and a details object through
 * CreateDetails, and encrypts both with the vault key. Most helpers read a value from a primary
 * JSON object first and fall back to a secondary one, and older top-level values are rebuilt into
 * category sections using the category's templates.
 */
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.Jsons;
using TalroNix.OnePassword.Rams;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace TalroNix.OnePassword.ObjectModel
{
    /// <summary>
    /// Has no instance fields; Run and CreateItemRow are instance methods but use only their
    /// arguments and the static logger.
    /// </summary>
    public sealed class Import1Pif
    {
        /// <summary>
        /// Returns a short summary string chosen by category code and read from the details object
        /// that CreateDetails produced, so the JSONPath queries expect its shapes: top-level
        /// "fields" entries with "designation" and "value", and section fields with "n" and "v".
        /// Returns null when nothing matches, which makes CreateItemRow remove "ainfo" from the
        /// overview.
        /// </summary>
        public static string GetAdditionalInfoFromDetails(string categoryUuid, Category category, JObject details)
        {
            // Pick the value that best identifies the item for its category.

            switch (categoryUuid)
            {
                // Codes "001" and "005" share one rule: the value of the first field anywhere
                // under "fields" whose designation is "username", or null.
                case "001":
                case "005":
                    return details.SelectTokens("fields..[?(@.designation=='username')].value").FirstOrDefault()?.ToString();
                case "002":
                    // Takes the first section field named "ccnum", or null when there is none.
                    var cardNumber = details.SelectTokens("sections..fields[?(@.n=='ccnum')].v").FirstOrDefault()?.ToString();
                    // The lifted comparison is false for null, so a missing number is returned as
                    // null and a number of eight characters or fewer is returned unmasked.
                    // Example: "4111111111111111" becomes "4111 **** 1111", keeping the first four
                    // and the last four characters.
                    if (cardNumber?.Length > 8)
                    {
                        cardNumber = cardNumber.Remove(4) + " **** " + cardNumber.Substring(cardNumber.Length - 4);
                    }
                    return cardNumber;
                case "003":
                    // Category "003" shows the first line of the plain notes, capped at 80
                    // characters; missing notes give null.
                    var notesPlain = Json.GetString(details, "notesPlain");
                    if (notesPlain == null)
                    {
                        return null;
                    }
                    var newlineIndex = notesPlain.IndexOf('\n');
                    if (newlineIndex < 0)
                    {
                        newlineIndex = notesPlain.Length;
                    }
                    else
                    {
                        newlineIndex = Math.Min(newlineIndex, notesPlain.Length);
                    }
                    // Example: "Gate code\nmore" gives index 9 and returns "Gate code"; a single
                    // 100-character line with no newline is cut to its first 80 characters; an
                    // empty string is returned as the empty string.
                    newlineIndex = Math.Min(80, newlineIndex);
                    return notesPlain.Length <= newlineIndex ? notesPlain : notesPlain.Substring(0, newlineIndex);

                case "100":
                    // Category "100" uses the "product_version" section field.
                    return details.SelectTokens("sections..fields[?(@.n=='product_version')].v").FirstOrDefault()?.ToString();
                case "006":
                    var documentAttributes = details["documentAttributes"] as JObject;
                    // Category "006" reports the unencrypted size in kilobytes, formatted with
                    // group separators and no decimals under the current culture: 2,000,000 bytes
                    // is 1953.125 KB, shown as "1,953 KB" in an English culture. A missing size
                    // gives null.
                    var size = Json.GetLong(documentAttributes, "unencryptedSize");
                    return size != null ? $"{size.Value / 1024.0:n0} KB" : null;
                case "004":
                    var firstName = details.SelectTokens("sections..fields[?(@.n=='firstname')].v").FirstOrDefault();
                    var lastName = details.SelectTokens("sections..fields[?(@.n=='lastname')].v").FirstOrDefault();
                    // string.Join treats a missing token as empty, so the result is never null: a
                    // first name "Ann" alone gives "Ann " and neither name gives " ".
                    return string.Join(" ", firstName, lastName);

                default:
                    // Any other code uses the category's Subtitle as the name of the section field
                    // whose "v" is returned; a null, empty or whitespace subtitle yields null.
                    var subtitle = category?.Subtitle;
                    if (!string.IsNullOrWhiteSpace(subtitle))
                    {
                        return details.SelectTokens($"sections..fields[?(@.n=='{subtitle}')].v").FirstOrDefault()?.ToString();
                    }
                    else
                    {
                        return null;
                    }
            }
        }

        // Favorite index is stored as signed integer in database.
        public static long CorrectFavoriteIndex(long favoriteIndex)
        {
            // Example: -5 becomes 0, 3,000,000,000 becomes 2,147,483,646, and 12 is unchanged.
            return Math.Max(0, Math.Min(int.MaxValue - 1, favoriteIndex)); ;
        }

        /// <summary>
        /// Imports every record in input into the vault vaultId, encrypting with vaultKey;
        /// sourceName is only used in the log message.
        /// </summary>
        public void Run(long vaultId, SymmetricKey vaultKey, string sourceName, string input)
        {
            if (vaultKey == null)
            {
                // A missing key is an error, while null input below is simply nothing to import.
                throw new ArgumentNullException(nameof(vaultKey));
            }

            if (input == null)
            {
                // Returns without logging and without opening the database.
                return;
            }

            // Times the whole run, including the database save, for the final log entry.
            var stopwatch = Stopwatch.StartNew();

            // Drops empty pieces, so leading, trailing or doubled separators produce no empty
            // records.
            var inputParts = input.Split(
                new[] { "***5642bee8-a5ff-11dc-8314-0800200c9a66***" },
                StringSplitOptions.RemoveEmptyEntries);

            // Each piece is parsed on its own. A piece that yields null is skipped later by
            // CreateItemRow's null check. The list is read twice: once to index folder records by
            // uuid, and once to build rows, and folder records are also passed to CreateItemRow.
            // Building the folder lookup with ToDictionary throws if two folder records share a
            // uuid.
            var jsonEntries = inputParts.Select(s => Json.TryParse(s)).ToList();

            // Also find all the folders so that imports can properly add folder names and hierarchies to tags.

            var folders = jsonEntries
                .Where(json => Json.GetString(json, "typeName") == "system.folder.Regular")
                .Select(json => new { json, uuid = Json.GetString(json, "uuid") })
                .Where(a => a.uuid != null)
                .Select(a => new Folder
                {
                    Uuid = a.uuid,
                    ParentUuid = Json.GetString(a.json, "folderUuid"),
                    Title = Json.GetString(a.json, "title"),
                })
                .ToDictionary(x => x.Uuid);

            // Get the account id for this vault id, so we can load the account's categories.

            using (var context = new LocalContext())
            {
                // FirstOrDefault yields 0 when no vault has this id, which the next check treats
                // as not found.
                var accountId = context.Vaults.Where(vault => vault.Id == vaultId).Select(vault => vault.Account.Id).FirstOrDefault();
                if (accountId == 0)
                {
                    Logger.LogError("Failed to find account id for V{vaultId}.", vaultId);
                    // Nothing is saved in this case; only the error is logged.
                    return;
                }

                // Load the categories of the account.

                var categories = The.AccountManager[accountId].LoadCategories(context);

                // Now go through and create each entry.

                var itemRows = jsonEntries
                    .Select(json => new { json, itemRow = CreateItemRow(vaultId, vaultKey, json, folders, categories) })
                    .Where(a => a.itemRow != null)
                    .Select(a => a.itemRow).ToList();

                // Rows are added in one batch after every record has been converted, so an
                // exception thrown while converting any record means none are added.
                context.Items.AddRange(itemRows);
                // With acceptAllChangesOnSuccess set to false, Entity Framework leaves the saved
                // rows tracked as added after the save; the context is disposed at the end of the
                // using block right after.
                context.SaveChanges(acceptAllChangesOnSuccess: false);

                // The first count is the number of pieces after splitting, which includes folder
                // records and pieces that produced no row, so it can be larger than the number
                // created.
                Logger.LogInformation(
                    "Found {entriesCount:n0} entries in \"{sourceName}\", created {itemRowsCount:n0} from it in {ms} ms.",
                    inputParts.Length,
                    sourceName,
                    itemRows.Count,
                    stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Builds the overview JSON. For title and password strength, akcOverview wins over
        /// opvOverview. For the primary URL, akcOverview's "location" is tried before openContents'
        /// "location" and then opvOverview's "url". Scope and autosubmit come only from
        /// openContents, and akcDetails supplies one of the URL lists. addTags is called once with
        /// the collected tag list and may change it in place before the tags are written.
        /// </summary>
        public static JObject CreateOverview(JObject akcOverview, JObject openContents, JObject opvOverview, JObject akcDetails, Action<List<string>> addTags)
        {
            // Keys are added in the order of the steps below; LoadTags, LoadTraits and
            // LoadCustomGroup write nothing when they have nothing to add.
            var overview = new JObject();

            // Title.

            Json.AddNonEmptyString(overview, "title", Json.GetString(akcOverview, "title") ?? Json.GetString(opvOverview, "title"));

            // Additional info.

            Json.AddNonEmptyString(overview, "ainfo", Json.GetString(opvOverview, "ainfo"));

            // Presentation category.

            Json.AddNonEmptyString(overview, "presentationCategoryUUID", Json.GetString(akcOverview, "presentationCategoryUUID"));

            // Password strength.

            LoadPasswordStrength(akcOverview, opvOverview, overview);

            // URLs.

            LoadUrls(akcOverview, openContents, akcDetails, opvOverview, overview);

            // Scope.

            Json.AddNonEmptyString(overview, "scope", Json.GetString(openContents, "scope"));

            // Autosubmit.

            Json.AddNonEmptyString(overview, "autosubmit", Json.GetString(openContents, "autosubmit"));

            // Tags.

            LoadTags(openContents, opvOverview, overview, addTags);

            // Traits.

            LoadTraits(akcOverview, overview);

            // Custom group.

            LoadCustomGroup(akcOverview, overview);

            // When called from CreateItemRow, the "ainfo" copied from opvOverview is provisional:
            // the caller replaces it with a value derived from the details or removes it.
            return overview;
        }

        /// <summary>
        /// Builds the details JSON, preferring akcDetails over opvDetails for single values and
        /// concatenating lists from both. category is required because sections, the password
        /// default and the HTML form depend on its Uuid and templates.
        /// </summary>
        public static JObject CreateDetails(Category category, JObject akcDetails, JObject opvDetails)
        {
            if (category == null)
            {
                throw new ArgumentNullException(nameof(category));
            }

            // Keys are added in this order: notes, password, password history, sections, fields,
            // HTML form, icons and document attributes.
            var details = new JObject();

            // Notes.

            Json.AddNonEmptyString(details, "notesPlain", Json.GetString(akcDetails, "notesPlain") ?? Json.GetString(opvDetails, "notesPlain"));

            // Field values in details.

            if (category.Uuid == "005")
            {
                // For category "005" the password key is always written, as an empty string when
                // neither source has one.
                details["password"] = Json.GetString(akcDetails, "password") ?? Json.GetString(opvDetails, "password") ?? "";
            }

            // Password history.

            LoadPasswordHistory(details, akcDetails, opvDetails);

            // Sections.

            LoadSections(category, details, akcDetails, opvDetails);

            // Fields that are not in sections.

            LoadFields(details, akcDetails, opvDetails);

            // HTML form.

            LoadHtmlForm(category.Uuid == "001", details, akcDetails, opvDetails);

            // Custom icon.

            if ((akcDetails?["icons"] as JObject ?? opvDetails?["icons"] as JObject) is JObject iconsDetails)
            {
                // opvDetails' icons are used only when akcDetails has no "icons" object.
                details["icons"] = iconsDetails;
            }

            // Documents details.

            if ((akcDetails?["documentAttributes"] as JObject ?? opvDetails?["documentAttributes"] as JObject) is JObject documentAttributes)
            {
                // Copied whole rather than rebuilt; GetAdditionalInfoFromDetails later reads
                // "unencryptedSize" from here for category "006".
                details["documentAttributes"] = documentAttributes;
            }

            return details;
        }

        private static void LoadPasswordStrength(JObject akcOverview, JObject opvOverview, JObject overview)
        {
            // The value from opvOverview is used only when akcOverview has none, and nothing is
            // written when both are missing.
            var passwordStrength = Json.GetLong(akcOverview, "ps") ?? Json.GetLong(opvOverview, "ps");
            if (passwordStrength != null)
            {
                overview["ps"] = passwordStrength.Value;
            }
        }

        private static void LoadUrls(JObject akcOverview, JObject openContents, JObject secureContents, JObject opvOverview, JObject overview)
        {
            // Get URLs.
		
            var primaryUrl = Json.GetString(akcOverview, "location") ?? Json.GetString(openContents, "location") ?? Json.GetString(opvOverview, "url");
            // Holds the secureContents entries first, then the opvOverview entries, without
            // removing duplicates.
            var urls = new List<UrlRam>();
            urls.AddRange(Json.GetArray<JObject>(secureContents, "URLs")
                .Select(x => new UrlRam { Url = Json.GetString(x, "url"), Label = Json.GetString(x, "label") }));
            urls.AddRange(Json.GetArray<JObject>(opvOverview, "URLs")
                .Select(x => UrlJson.Load(new UrlRam(), x)));

            // Force any of the URLs to be primary, unless there's an explicit primary.

            if (string.IsNullOrEmpty(primaryUrl))
            {
                // With no explicit primary, the first collected entry's URL becomes primary, and
                // that may itself be null or empty.
                primaryUrl = urls.FirstOrDefault()?.Url;
            }
            else if (!urls.Any(x => x.Url == primaryUrl))
            {
                // A primary URL that is not in the list is appended with label "website", so it
                // also appears in "URLs". Example: location "x" with no URL entries gives one
                // entry with u "x" and l "website".
                urls.Add(new UrlRam { Url = primaryUrl, Label = "website" });
            }

            // Put the primary URL in its proper place, along with all the URLs.

            Json.AddNonEmptyString(overview, "url", primaryUrl);
            // The count is taken before blank entries are filtered out, so the array can be
            // written empty when every entry has an empty URL and label.
            if (urls.Count > 0)
            {
                // Entries are stored with the short keys "u" and "l", and a missing part is stored
                // as an empty string.
                overview["URLs"] = new JArray(urls
                    .Where(x => !string.IsNullOrEmpty(x.Url) || !string.IsNullOrEmpty(x.Label))
                    .Select(x => new JObject { ["u"] = x.Url ?? "", ["l"] = x.Label ?? "" }));
            }
        }

        /// <summary>
        /// Gathers tags from openContents and then opvOverview, keeping duplicates between them,
        /// and lets the caller extend the same list before deciding whether to write it.
        /// </summary>
        private static void LoadTags(JObject openContents, JObject opvOverview, JObject overview, Action<List<string>> addTags)
        {
            var tags = new List<string>();
            tags.AddRange(Json.GetArray<JValue>(openContents, "tags").Select(x => x.ToString()));
            tags.AddRange(Json.GetArray<JValue>(opvOverview, "tags").Select(x => x.ToString()));

            // Invoked even when no tags were found, so the caller's folder and import tags can be
            // the only ones; addTags must not be null.
            addTags(tags);

            if (tags.Count > 0)
            {
                // Written only when the list is non-empty after the callback.
                overview["tags"] = new JArray(tags);
            }
        }

        private static void LoadTraits(JObject akcOverview, JObject overview)
        {
            // Load traits into overview.

            var traits = Json.GetArray<JValue>(akcOverview, "traits").Select(x => x.ToString()).ToList();
            if (traits.Count > 0)
            {
                overview["traits"] = new JArray(traits);
            }
        }

        private static void LoadCustomGroup(JObject akcOverview, JObject overview)
        {
            // Only an object value counts; the group is rebuilt with just its title and icon name.
            if ((akcOverview?["presentationCategory"] as JObject) is JObject customGroup)
            {
                var customGroupOverview = new JObject();
                Json.AddNonEmptyString(customGroupOverview, "title", Json.GetString(customGroup, "title"));
                Json.AddNonEmptyString(customGroupOverview, "iconName", Json.GetString(customGroup, "iconName"));
                overview["presentationCategory"] = customGroupOverview;
            }
        }

        /// <summary>
        /// Converts one parsed record into an unsaved ItemRow. Returns null when the record is
        /// null, its category cannot be determined, or the category is not among the account's
        /// categories. addImportedTag and moreTags shape the tag list; Run uses the defaults, so
        /// each row it creates gets an "imported" tag.
        /// </summary>
        private ItemRow CreateItemRow(long vaultId, SymmetricKey vaultKey, JObject opif, Dictionary<string, Folder> folders, Dictionary<string, Category> categories, bool addImportedTag = true, IEnumerable<string> moreTags = null)
        {
            if (opif == null)
            {
                return null;
            }

            // Figure out category.

            var typeName = Json.GetString(opif, "typeName");
            // A category mapped from typeName wins; the record's own "category" value is used only
            // when the mapping gives null.
            var categoryUuid = AkcItemJson.GetCategoryUuidFromTypeName(typeName) ?? Json.GetString(opif, "category");
            if (categoryUuid == null)
            {
                Logger.LogError("Ignoring unsupported item type {typeName}.", typeName);
                return null;
            }
            // The code must also be a key in the account's loaded categories.
            if (!categories.TryGetValue(categoryUuid, out var category))
            {
                Logger.LogError("Category {categoryUuid} is not found.", categoryUuid);
                return null;
            }

            // Process the item.

            var secureContents = opif["secureContents"] as JObject;
            // The as cast gives null when the record lacks the object or holds another JSON type
            // there, and both values are passed on as they are.
            var openContents = opif["openContents"] as JObject;

            // Uuid comes from Uuid.CreateShort() rather than from the record. Created and updated
            // times fall back from the plain key to the "At" key and then to the current Unix time
            // in seconds. FaveIndex tries three keys before 0 and is then clamped. Trashed is 1
            // only for an explicit true.
            var itemRow = new ItemRow
            {
                Uuid = Uuid.CreateShort(),
                VaultId = vaultId,
                CategoryUuid = categoryUuid,
                CreatedAt = Json.GetLong(opif, "created") ?? Json.GetLong(opif, "createdAt") ?? DateTimeOffset.Now.ToUnixTimeSeconds(),
                UpdatedAt = Json.GetLong(opif, "updated") ?? Json.GetLong(opif, "updatedAt") ?? DateTimeOffset.Now.ToUnixTimeSeconds(),
                Version = 0,
                FaveIndex = CorrectFavoriteIndex(Json.GetLong(opif, "faveIndex") ?? Json.GetLong(openContents, "faveIndex") ?? Json.GetLong(opif, "fave") ?? 0),
                Trashed = (Json.GetBool(opif, "trashed") == true ? 1 : 0),
                Scope = "",
                RejectedBuildVersion = null,
                RejectionReason = null,
                ChangerUuid = "",
                LocalEditCount = 1,
            };

            // Build overview.

            var overview = CreateOverview(
                opif,
                openContents,
                opif["overview"] as JObject,
                secureContents,
                tags =>
                {
                    // Load folder hierarchy into tags, walking up at most 50 parent folders.

                    var depth = 0;
                    // The walk starts at the record's folderUuid and climbs through ParentUuid,
                    // stopping at a null or unknown uuid; the depth cap also ends a cycle of
                    // folders. Example: an item in "Work" whose parent is "Projects" gains "Work"
                    // and then "Projects".
                    for (var uuid = Json.GetString(opif, "folderUuid"); uuid != null && depth < 50; depth++)
                    {
                        if (!folders.TryGetValue(uuid, out var folder))
                        {
                            break;
                        }

                        // Skips a folder title that is already present, including one taken from
                        // the record's own tags.
                        if (!tags.Contains(folder.Title))
                        {
                            tags.Add(folder.Title);
                        }

                        uuid = folder.ParentUuid;
                    }

                    // More tags, from search import.

                    if (moreTags != null)
                    {
                        // Except removes tags already present and also collapses repeats within
                        // moreTags.
                        var tagsSet = tags.ToList();
                        tags.AddRange(moreTags.Except(tagsSet));
                    }

                    // Date import.

                    if (addImportedTag)
                    {
                        // The tag holds the current local time in the short general format of the
                        // current culture, so its text depends on locale.
                        tags.Add($"imported {DateTimeOffset.Now:g}");
                    }
                });

            // Build details.

            var details = CreateDetails(category, secureContents, opif["details"] as JObject);

            // Set additional info from details, or remove it.

            var additionalInfo = GetAdditionalInfoFromDetails(category.Uuid, category, details);
            // The value is derived from the freshly built details, not taken from the source
            // overview.
            if (additionalInfo != null)
            {
                overview["ainfo"] = additionalInfo;
            }
            else
            {
                // Ensures no "ainfo" from opvOverview remains when nothing could be derived.
                overview.Remove("ainfo");
            }

            // Save it.

            itemRow.Overview = new Jwe(vaultKey.Encrypt(overview.ToString(Newtonsoft.Json.Formatting.None))).ToString().ToBytesFromUtf8();
            itemRow.Details = new Jwe(vaultKey.Encrypt(details.ToString(Newtonsoft.Json.Formatting.None))).ToString().ToBytesFromUtf8();
            return itemRow;
        }

        /// <summary>
        /// Builds "htmlForm" from four keys. Each key is taken from akcDetails, then from
        /// opvDetails at top level, then from opvDetails' own "htmlForm" object. With createEmpty,
        /// which CreateDetails passes for category "001", the object is written even when it holds
        /// no keys.
        /// </summary>
        private static void LoadHtmlForm(bool createEmpty, JObject details, JObject akcDetails, JObject opvDetails)
        {
            var htmlForm = new JObject();
            // The null-conditional and the as cast leave wl null when opvDetails is null or has no
            // "htmlForm" object.
            var wl = (opvDetails?["htmlForm"] as JObject);
            Json.AddNonEmptyString(htmlForm, "htmlName", Json.GetString(akcDetails, "htmlName") ?? Json.GetString(opvDetails, "htmlName") ?? Json.GetString(wl, "htmlName"));
            Json.AddNonEmptyString(htmlForm, "htmlMethod", Json.GetString(akcDetails, "htmlMethod") ?? Json.GetString(opvDetails, "htmlMethod") ?? Json.GetString(wl, "htmlMethod"));
            Json.AddNonEmptyString(htmlForm, "htmlID", Json.GetString(akcDetails, "htmlID") ?? Json.GetString(opvDetails, "htmlID") ?? Json.GetString(wl, "htmlID"));
            Json.AddNonEmptyString(htmlForm, "htmlAction", Json.GetString(akcDetails, "htmlAction") ?? Json.GetString(opvDetails, "htmlAction") ?? Json.GetString(wl, "htmlAction"));
            if (createEmpty || htmlForm.Count > 0) details["htmlForm"] = htmlForm;
        }

        /// <summary>
        /// Builds the top-level "fields" array from akcDetails and then opvDetails. It then adds
        /// legacy username and password fields only when no incoming field had those designations.
        /// </summary>
        private static void LoadFields(JObject details, JObject akcDetails, JObject opvDetails)
        {
            var foundUsername = false;
            var foundPassword = false;
            var fieldsCollection = new JArray();

            // Load the original fields, using empty strings for missing value, name and type.

            foreach (var akcField in Json.GetArray<JObject>(akcDetails, "fields").Concat(Json.GetArray<JObject>(opvDetails, "fields")))
            {
                // Value, name and type are always present, as empty strings when missing, so every
                // incoming field is kept.
                var field = new JObject
                {
                    ["value"] = Json.GetString(akcField, "value") ?? "",
                    ["name"] = Json.GetString(akcField, "name") ?? "",
                    ["type"] = Json.GetString(akcField, "type") ?? "",
                };
                // id and designation are copied only when present.
                Json.AddNonEmptyString(field, "id", Json.GetString(akcField, "id"));
                var designation = Json.GetString(akcField, "designation");
                // A username or password designation seen in either source suppresses the legacy
                // fallback for that value.
                foundUsername = foundUsername || designation == "username";
                foundPassword = foundPassword || designation == "password";
                Json.AddNonNullString(field, "designation", designation);
                if (field.Count > 0)
                {
                    fieldsCollection.Add(field);
                }
            }

            // Support for legacy web form username and password.

            if (!foundUsername)
            {
                // The legacy values are read only from akcDetails, never from opvDetails.
                var username = Json.GetString(akcDetails, "username");
                if (!username.IsNullOrWhiteSpace())
                {
                    // The fallback writes type "T" for the username field and "P" for the password
                    // field below.
                    fieldsCollection.Add(new JObject
                    {
                        ["name"] = "username",
                        ["designation"] = "username",
                        ["type"] = "T",
                        ["value"] = username,
                    });
                }
            }

            if (!foundPassword)
            {
                var password = Json.GetString(akcDetails, "password");
                if (!password.IsNullOrWhiteSpace())
                {
                    fieldsCollection.Add(new JObject
                    {
                        ["name"] = "password",
                        ["designation"] = "password",
                        ["type"] = "P",
                        ["value"] = password,
                    });
                }
            }

            // The key is left out entirely when there are no fields.
            if (fieldsCollection.Count > 0)
            {
                details["fields"] = fieldsCollection;
            }
        }

        /// <summary>
        /// Builds "sections" in two stages. First it copies the sections of akcDetails and then
        /// opvDetails. Then, for the category codes in the switch, it moves legacy top-level values
        /// into sections defined by the category's templates. sectionByName lets legacy values join
        /// a copied section of the same name instead of creating a second one.
        /// </summary>
        private static void LoadSections(Category category, JObject details, JObject akcDetails, JObject opvDetails)
        {
            var sections = new JArray();
            var sectionByName = new Dictionary<string, JObject>();

            foreach (var akcDetailsSection in Json.GetArray<JObject>(akcDetails, "sections").Concat(Json.GetArray<JObject>(opvDetails, "sections")))
            {
                // A section without a name gets a generated "Section_" name so it can still be
                // indexed.
                var sectionName = Json.GetString(akcDetailsSection, "name") ?? $"Section_{Uuid.CreateShort()}";

                // Create and remember the section.

                var section = new JObject
                {
                    ["name"] = sectionName,
                    ["title"] = Json.GetString(akcDetailsSection, "title") ?? "",
                };
                sections.Add(section);
                // When two sections share a name, both stay in the array but the lookup keeps the
                // later one, so legacy fields are added to that one.
                sectionByName[sectionName] = section;

                // Load fields into section.

                var fields = new JArray();
                // Copied fields are reshaped by LoadSectionFields; "fields" is set only if any
                // survive.
                LoadSectionFields(akcDetailsSection, fields);

                if (fields.Count > 0)
                {
                    section["fields"] = fields;
                }
            }

            // Helper functions to find values at legacy locations.

            Func<string, string> getLegacy = key => Json.GetString(akcDetails, key) ?? Json.GetString(opvDetails, key);

            // Creates and returns the "fields" array of a section, an empty one if none exist yet.

            Func<string, JArray> getSectionFields = sectionName =>
            {
                // Find a section, either an existing one or create one.

                if (!sectionByName.TryGetValue(sectionName, out var section))
                {
                    // A missing section is created with a title localized by the category.
                    section = new JObject
                    {
                        ["name"] = sectionName,
                        ["title"] = category.LocalizeSectionTitle(sectionName),
                    };
                    sectionByName[sectionName] = section;
                    // The unnamed section "" is put first, and named ones are appended. Example:
                    // copied sections "a" and "b" plus a new unnamed one give the order "", "a",
                    // "b".
                    if (sectionName == "")
                    {
                        sections.Insert(0, section);
                    }
                    else
                    {
                        sections.Add(section);
                    }
                }

                // Get the one existing or create new empty one for the section.

                if (!(section["fields"] is JArray fields))
                {
                    // Ensures the section has a "fields" array to add to; an existing section
                    // without one gets an empty one.
                    section["fields"] = fields = new JArray();
                }
                return fields;
            };

            // This will only load any of the keys at all if any of the old ones exist.

            Action<string, string[]> loadFields = (sectionName, keys) =>
            {
                // values holds one entry per key, null where neither source has that key.
                var values = new string[keys.Length];
                var foundAny = false;
                for (var i = 0; i < keys.Length; i++)
                {
                    values[i] = getLegacy(keys[i]);
                    foundAny |= values[i] != null;
                }

                if (!foundAny)
                {
                    return;
                }

                // From here on the section and its fields array exist even if every key below is
                // skipped, so a section can end with an empty fields array.
                var fields = getSectionFields(sectionName);
                for (var i = 0; i < keys.Length; i++)
                {
                    if (values[i] == null)
                    {
                        continue;
                    }
                    // A field already in the section with the same "n", such as one copied from
                    // the source sections, wins over the legacy value.
                    if (fields.Children<JObject>().Any(x => Json.GetString(x, "n") == keys[i]))
                    {
                        continue;
                    }

                    // The template section is the entry in category.Contents whose "set" equals
                    // the section name. The template field is the one in it whose "name" matches
                    // the key, and its "type" gives the kind.
                    var sectionTemplate = category.Contents?.Children<JObject>().FirstOrDefault(x => Json.GetString(x, "set") == sectionName);
                    if (sectionTemplate == null)
                    {
                        Logger.LogError("Failed to find section template {categoryUuid}/{sectionName}.", category.Uuid, sectionName);
                        continue;
                    }

                    var fieldTemplate = Json.GetArray<JObject>(sectionTemplate, "fields").FirstOrDefault(x => Json.GetString(x, "name") == keys[i]);
                    if (fieldTemplate == null)
                    {
                        Logger.LogError("Failed to find field template {categoryUuid}/{sectionName}/{key}.", category.Uuid, sectionName, keys[i]);
                        continue;
                    }

                    var fieldKind = Json.GetString(fieldTemplate, "type");
                    if (fieldKind == null)
                    {
                        Logger.LogError("Failed to find field kind {categoryUuid}/{sectionName}/{key}.", category.Uuid, sectionName, keys[i]);
                        continue;
                    }

                    var newField = new JObject
                        {
                            ["k"] = fieldKind,
                            ["n"] = keys[i],
                            ["t"] = category.LocalizeFieldTitle(keys[i]),
                        };

                    // Kinds date and monthYear store a long, so a legacy value such as "abc" for
                    // them is logged and skipped; string kinds store the text unchanged.
                    if (IsNumberField(fieldKind))
                    {
                        if (!long.TryParse(values[i], out var number))
                        {
                            Logger.LogError("Failed to parse number {categoryUuid}/{sectionName}/{key}.", category.Uuid, sectionName, keys[i]);
                            continue;
                        }
                        newField["v"] = number;
                    }
                    else if (IsStringField(fieldKind))
                    {
                        newField["v"] = values[i];
                    }
                    else
                    {
                        Logger.LogError("Unsupported field kind {k} at {categoryUuid}/{sectionName}/{key}!", fieldKind, category.Uuid, sectionName, keys[i]);
                        continue;
                    }

                    // Attributes, input traits and menu items are attached as they appear in the
                    // template.
                    if (fieldTemplate["attributes"] is JObject fieldAttributes)
                    {
                        newField["a"] = fieldAttributes;
                    }
                    if (fieldTemplate["inputTraits"] is JObject fieldInputTraits)
                    {
                        newField["inputTraits"] = fieldInputTraits;
                    }
                    if (fieldTemplate["menuItems"] is JArray menuItems)
                    {
                        newField["menuItems"] = menuItems;
                    }

                    fields.Add(newField);
                }
            };

            // Creates a date field (unix time) from legacy day, month and year values. Adds the section if it does not already exist.

            Action<string, string> loadDate = (sectionName, key) =>
            {
                // key_dd, key_mm and key_yy must all parse as integers, otherwise nothing is added
                // and no section is created. Example: "15", "3" and "2020" give 2020-03-15
                // 00:01:00 UTC, stored as 1584230460.
                if (!(int.TryParse(getLegacy($"{key}_dd"), out var day) && int.TryParse(getLegacy($"{key}_mm"), out var month)
                    && int.TryParse(getLegacy($"{key}_yy"), out var year)))
                {
                    return;
                }
                long value;
                try
                {
                    // The year is used as given, with no century added; an impossible date such as
                    // month 13 or 31 February throws ArgumentOutOfRangeException, which is logged
                    // and ends this call.
                    value = new DateTimeOffset(year, month, day, 0, 1, 0, TimeSpan.Zero).ToUnixTimeSeconds();
                }
                catch (ArgumentOutOfRangeException)
                {
                    Logger.LogError("Failed to parse date of {categoryUuid}/{key}.", category.Uuid, key);
                    return;
                }
                // The date is validated before the section is fetched, so an invalid date never
                // creates an empty section.
                var fields = getSectionFields(sectionName);
                if (fields.Children<JObject>().Any(x => Json.GetString(x, "n") == key))
                {
                    return;
                }
                var sectionTemplate = category.Contents?.Children<JObject>().FirstOrDefault(x => Json.GetString(x, "set") == sectionName);
                if (sectionTemplate == null)
                {
                    Logger.LogError("Failed to find section template {categoryUuid}/{sectionName}.", category.Uuid, sectionName);
                    return;
                }
                var fieldTemplate = Json.GetArray<JObject>(sectionTemplate, "fields").FirstOrDefault(x => Json.GetString(x, "name") == key);
                if (fieldTemplate == null)
                {
                    Logger.LogError("Failed to find field template {categoryUuid}/{sectionName}/{key}.", category.Uuid, sectionName, key);
                    return;
                }
                // Unlike loadFields, the kind is not checked here; a template without "type" gives
                // an empty "k".
                var newField = new JObject
                    {
                        ["k"] = Json.GetString(fieldTemplate, "type") ?? "",
                        ["n"] = key,
                        ["t"] = category.LocalizeFieldTitle(key),
                        ["v"] = value,
                    };
                if (fieldTemplate["attributes"] is JObject fieldAttributes)
                {
                    newField["a"] = fieldAttributes;
                }
                if (fieldTemplate["inputTraits"] is JObject fieldInputTraits)
                {
                    newField["inputTraits"] = fieldInputTraits;
                }
                fields.Add(newField);
            };

            // Creates a month-year field ("yyyymm") from legacy month and year values. Adds the section if it does not already exist.

            Action<string, string> loadMonthYear = (sectionName, key) =>
            {
                // key_mm and key_yy form a six-character string: month "3" with year "2024" gives
                // "202403", and year "5" gives "000503".
                if (!(int.TryParse(getLegacy($"{key}_mm"), out var month) && month >= 1 && month <= 12
                    && int.TryParse(getLegacy($"{key}_yy"), out var year) && year >= 0) || year > 3000)
                {
                    return;
                }
                var fields = getSectionFields(sectionName);
                if (fields.Children<JObject>().Any(x => Json.GetString(x, "n") == key))
                {
                    return;
                }
                var sectionTemplate = category.Contents?.Children<JObject>().FirstOrDefault(x => Json.GetString(x, "set") == sectionName);
                if (sectionTemplate == null)
                {
                    Logger.LogError("Failed to find section template {categoryUuid}/{sectionName}.", category.Uuid, sectionName);
                    return;
                }
                var fieldTemplate = Json.GetArray<JObject>(sectionTemplate, "fields").FirstOrDefault(x => Json.GetString(x, "name") == key);
                if (fieldTemplate == null)
                {
                    Logger.LogError("Failed to find field template {categoryUuid}/{sectionName}/{key}.", category.Uuid, sectionName, key);
                    return;
                }
                var newField = new JObject
                    {
                        ["k"] = Json.GetString(fieldTemplate, "type") ?? "",
                        ["n"] = key,
                        ["t"] = category.LocalizeFieldTitle(key),
                        ["v"] = $"{year:d4}{month:d2}",
                    };
                if (fieldTemplate["attributes"] is JObject fieldAttributes)
                {
                    newField["a"] = fieldAttributes;
                }
                if (fieldTemplate["inputTraits"] is JObject fieldInputTraits)
                {
                    newField["inputTraits"] = fieldInputTraits;
                }
                fields.Add(newField);
            };

            // Creates the list of fields (string name and address value). Adds the section if it does not already exist.

            Action<string, string> loadAddress = (sectionName, key) =>
            {
                // Reads seven top-level address values; when all are null or whitespace, nothing
                // is added and no section is created.
                var country = getLegacy("country");
                var zip = getLegacy("zip");
                var region = getLegacy("region");
                var state = getLegacy("state");
                var city = getLegacy("city");
                var address1 = getLegacy("address1");
                var address2 = getLegacy("address2");
                if (string.IsNullOrWhiteSpace(country) && string.IsNullOrWhiteSpace(zip) && string.IsNullOrWhiteSpace(region) && string.IsNullOrWhiteSpace(state) && string.IsNullOrWhiteSpace(city) && string.IsNullOrWhiteSpace(address1) && string.IsNullOrWhiteSpace(address2))
                {
                    return;
                }

                var fields = getSectionFields(sectionName);
                if (fields.Children<JObject>().Any(x => Json.GetString(x, "n") == key))
                {
                    return;
                }
                var sectionTemplate = category.Contents?.Children<JObject>().FirstOrDefault(x => Json.GetString(x, "set") == sectionName);
                if (sectionTemplate == null)
                {
                    Logger.LogError("Failed to find section template {categoryUuid}/{sectionName}.", category.Uuid, sectionName);
                    return;
                }
                var fieldTemplate = Json.GetArray<JObject>(sectionTemplate, "fields").FirstOrDefault(x => Json.GetString(x, "name") == key);
                if (fieldTemplate == null)
                {
                    Logger.LogError("Failed to find field template {categoryUuid}/{sectionName}/{key}.", category.Uuid, sectionName, key);
                    return;
                }
                // Region and state are kept as separate keys, and only non-empty parts are
                // written.
                var addressValue = new JObject();
                Json.AddNonEmptyString(addressValue, "country", country);
                Json.AddNonEmptyString(addressValue, "zip", zip);
                Json.AddNonEmptyString(addressValue, "region", region);
                Json.AddNonEmptyString(addressValue, "state", state);
                Json.AddNonEmptyString(addressValue, "city", city);
                // A missing line counts as empty, so address1 "Line A" with no address2 gives
                // "Line A\n".
                Json.AddNonEmptyString(addressValue, "street", string.Join("\n", address1, address2));
                var newField = new JObject
                    {
                        ["k"] = Json.GetString(fieldTemplate, "type") ?? "",
                        ["n"] = key,
                        ["t"] = category.LocalizeFieldTitle(key),
                        ["v"] = addressValue,
                    };
                if (fieldTemplate["attributes"] is JObject fieldAttributes)
                {
                    newField["a"] = fieldAttributes;
                }
                if (fieldTemplate["inputTraits"] is JObject fieldInputTraits)
                {
                    newField["inputTraits"] = fieldInputTraits;
                }
                fields.Add(newField);
            };

            // Creates the list of fields (a string field name and a string field value). Adds the section/field if it does not already exist.

            Action<string, string> loadPhone = (sectionName, key) =>
            {
                // Parts are trimmed. With both exchange and local set, the number is assembled:
                // country "1", area "555", exchange "123" and local "4567" give "+1 (555)
                // 123-4567", and without country and area the result is "123-4567".
                var country = getLegacy($"{key}_country")?.Trim();
                var area = getLegacy($"{key}_area")?.Trim();
                var exchange = getLegacy($"{key}_exchange")?.Trim();
                var local = getLegacy($"{key}_local")?.Trim();
                var hasLocal = !string.IsNullOrEmpty(local);
                string phone;
                if (!string.IsNullOrEmpty(exchange) && hasLocal)
                {
                    var sb = new StringBuilder();
                    if (!string.IsNullOrEmpty(country))
                    {
                        sb.Append($"+{country} ");
                    }
                    if (!string.IsNullOrEmpty(area))
                    {
                        sb.Append($"({area}) ");
                    }
                    sb.Append($"{exchange}-{local}");
                    phone = sb.ToString();
                }
                else if (hasLocal)
                {
                    // A local part is used alone when there is no exchange. With no local part at
                    // all, the plain value stored under the key itself is used.
                    phone = local;
                }
                else
                {
                    phone = getLegacy(key);
                }
                // A blank result adds nothing and creates no section.
                if (string.IsNullOrWhiteSpace(phone))
                {
                    return;
                }

                var fields = getSectionFields(sectionName);
                if (fields.Children<JObject>().Any(x => Json.GetString(x, "n") == key))
                {
                    return;
                }
                var sectionTemplate = category.Contents?.Children<JObject>().FirstOrDefault(x => Json.GetString(x, "set") == sectionName);
                if (sectionTemplate == null)
                {
                    Logger.LogError("Failed to find section template {categoryUuid}/{sectionName}.", category.Uuid, sectionName);
                    return;
                }
                var fieldTemplate = Json.GetArray<JObject>(sectionTemplate, "fields").FirstOrDefault(x => Json.GetString(x, "name") == key);
                if (fieldTemplate == null)
                {
                    Logger.LogError("Failed to find field template {categoryUuid}/{sectionName}/{key}.", category.Uuid, sectionName, key);
                    return;
                }
                var newField = new JObject
                    {
                        ["k"] = Json.GetString(fieldTemplate, "type") ?? "",
                        ["n"] = key,
                        ["t"] = category.LocalizeFieldTitle(key),
                        ["v"] = phone,
                    };
                if (fieldTemplate["attributes"] is JObject fieldAttributes)
                {
                    newField["a"] = fieldAttributes;
                }
                if (fieldTemplate["inputTraits"] is JObject fieldInputTraits)
                {
                    newField["inputTraits"] = fieldInputTraits;
                }
                fields.Add(newField);
            };

            // Create the sections of the item's category.

            switch (category.Uuid)
            {
                //---Credit Card
                case "002":
                    // Category codes not listed in this switch get no legacy fields, only the
                    // copied sections.
                    loadFields("", new[] { "cardholder", "type", "ccnum", "cvv", });
                    loadMonthYear("", "expiry");
                    loadMonthYear("", "validFrom");
                    loadFields("contactInfo", new[] { "bank", "phoneLocal", "phoneTollFree", "phoneIntl", "website", });
                    loadFields("details", new[] { "pin", "creditLimit", "cashLimit", "interest", "issuenumber", });
                    // The order matters: loadFields has already stored any plain value under this
                    // key, so loadPhone finds the name taken and returns. The assembled number is
                    // used only when no plain value exists.
                    loadPhone("contactInfo", "phoneLocal");
                    loadPhone("contactInfo", "phoneTollFree");
                    loadPhone("contactInfo", "phoneIntl");
                    break;

                //---Identity
                case "004":
                    loadFields("name", new[] { "firstname", "initial", "lastname", "sex", "occupation", "company", "department", "jobtitle" });
                    loadFields("internet", new[] { "username", "reminderq", "remindera", "email", "website", "icq", "skype", "aim", "yahoo", "msn", "forumsig" });
                    loadDate("name", "birthdate");
                    loadAddress("address", "address");
                    loadPhone("address", "defphone");
                    loadPhone("address", "homephone");
                    loadPhone("address", "cellphone");
                    loadPhone("address", "busphone");
                    break;

                //---Bank Account
                case "101":
                    loadFields("", new[] { "bankName", "owner", "accountType", "accountTypeUK", "routingNo", "accountNo", "bankNo", "transitNo", "instNo", "clearingNo", "swift", "iban", "telephonePin", });
                    loadFields("branchInfo", new[] { "branchAddress" });
                    loadPhone("branchInfo", "branchPhone");
                    break;

                //---Software
                case "100":
                    loadFields("", new[] { "product_version", "reg_code", });
                    loadFields("customer", new[] { "reg_name", "reg_email", "company" });
                    loadFields("publisher", new[] { "download_link", "publisher_name", "publisher_website", "retail_price", "support_email" });
                    loadDate("order", "order_date");
                    loadFields("order", new[] { "order_number", "order_total" });
                    break;

                //---Database
                case "102":
                    loadFields("", new[] { "database_type", "hostname", "port", "database", "username", "password", "sid", "alias", "options", });
                    break;

                //---Driver License
                case "103":
                    loadFields("", new[] { "fullname", "address", "sex", "height", "number", "class", "conditions", "state", "country" });
                    loadDate("", "birthdate");
                    loadDate("", "expiry_date");
                    break;

                //---Game Server Account
                case "104":
                    loadFields("", new[] { "name", "game", "quota", "state", "country" });
                    loadDate("", "valid_from");
                    loadDate("", "expires");
                    break;

                //---Membership
                case "105":
                    loadFields("", new[] { "org_name", "website", "phone", "member_name", "membership_no", "pin" });
                    loadMonthYear("", "member_since");
                    loadMonthYear("", "expiry_date");
                    break;

                //---Passport
                case "106":
                    loadFields("", new[] { "type", "issuing_country", "number", "fullname", "sex", "nationality", "issuing_authority", "birthplace" });
                    loadDate("", "birthdate");
                    loadDate("", "issue_date");
                    loadDate("", "expiry_date");
                    break;

                //---Rewards Program
                case "107":
                    loadFields("", new[] { "company_name", "member_name", "membership_no", "pin" });
                    loadFields("extra", new[] { "additional_no", "member_since", "website" });
                    loadPhone("extra", "customer_service_phone");
                    loadPhone("extra", "reservations_phone");
                    break;

                //---Server
                case "108":
                    loadFields("", new[] { "name", "number" });
                    break;

                //---Router
                case "109":
                    loadFields("", new[] { "name", "password", "server", "airport_id", "network_name", "wireless_security", "wireless_password", "disk_password" });
                    break;

                //---Website
                case "110":
                    loadFields("", new[] { "url", "username", "password" });
                    loadFields("admin_console", new[] { "admin_console_url", "admin_console_username", "admin_console_password" });
                    loadFields("hosting_provider_details", new[] { "name", "website", "support_contact_url", "support_contact_phone" });
                    break;

                //---Mail Account
                case "111":
                    loadFields("", new[] { "pop_type", "pop_username", "pop_server", "pop_port", "pop_password", "pop_security", "pop_authentication", });
                    loadFields("SMTP", new[] { "smtp_server", "smtp_port", "smtp_username", "smtp_password", "smtp_security", "smtp_authentication", });
                    loadFields("Contact Information", new[] { "provider", "provider_website", });
                    loadPhone("Contact Information", "phone_local");
                    loadPhone("Contact Information", "phone_tollfree");
                    break;
            }

            // Save all the sections in details.

            if (sections.Count > 0)
            {
                // Written only when at least one section exists.
                details["sections"] = sections;
            }
        }

        /// <summary>
        /// Copies the fields of one source section, reshaping each by its kind "k". Addresses get a
        /// fixed set of five string keys, string kinds keep non-empty text and number kinds keep a
        /// long. Any other kind, including a missing one, drops the field with a log entry.
        /// </summary>
        private static void LoadSectionFields(JObject opifSection, JArray fields)
        {
            foreach (var opifField in Json.GetArray<JObject>(opifSection, "fields"))
            {
                var field = new JObject();

                var fieldType = Json.GetString(opifField, "k");
                if (fieldType == "address")
                {
                    // A non-object address value leaves the field without "v" but keeps it.
                    // Missing address parts become "", and keys outside the five, such as region,
                    // are not copied.
                    if (opifField["v"] is JObject addressValue)
                    {
                        field["v"] = new JObject
                        {
                            ["street"] = Json.GetString(addressValue, "street") ?? "",
                            ["city"] = Json.GetString(addressValue, "city") ?? "",
                            ["country"] = Json.GetString(addressValue, "country") ?? "",
                            ["zip"] = Json.GetString(addressValue, "zip") ?? "",
                            ["state"] = Json.GetString(addressValue, "state") ?? "",
                        };
                    }
                }
                else
                {
                    if (IsStringField(fieldType))
                    {
                        // A null or empty value leaves the field without "v".
                        Json.AddNonEmptyString(field, "v", Json.GetString(opifField, "v"));
                    }
                    else if (IsNumberField(fieldType))
                    {
                        var number = Json.GetLong(opifField, "v");
                        if (number != null)
                        {
                            field["v"] = number;
                        }
                    }
                    else
                    {
                        Logger.LogError("Ignoring unsupported field kind {k}.", fieldType);
                        // The field is skipped entirely and never reaches the output.
                        continue;
                    }
                }

                Json.AddNonEmptyString(field, "k", fieldType);

                // A missing name is replaced with a generated "Field_" name, so every copied field
                // has the "n" that the legacy loaders use to detect duplicates.
                var fieldName = Json.GetString(opifField, "n") ?? $"Field_{Uuid.CreateShort()}";
                field["n"] = fieldName;

                Json.AddNonEmptyString(field, "t", Json.GetString(opifField, "t"));

                // Attributes are rebuilt from known keys rather than copied.
                LoadAttributes(opifField, field);

                if (field.Count > 0)
                {
                    fields.Add(field);
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparisons: "URL" must be upper case, and null matches neither
        /// this nor IsNumberField.
        /// </summary>
        private static bool IsStringField(string k) =>
            k == "concealed" ||
            k == "string" ||
            k == "cctype" ||
            k == "email" ||
            k == "menu" ||
            k == "gender" ||
            k == "phone" ||
            k == "URL" ||
            k == "reference";

        /// <summary>
        /// loadFields parses legacy text for these kinds with long.TryParse, and LoadSectionFields
        /// reads them with Json.GetLong.
        /// </summary>
        private static bool IsNumberField(string k) =>
            k == "date" ||
            k == "monthYear";

        /// <summary>
        /// Rebuilds "a" from five known keys read as strings plus the nested input traits. Other
        /// attribute keys are dropped, and "a" is written only when something remains.
        /// </summary>
        private static void LoadAttributes(JObject opifField, JObject field)
        {
            if (!(opifField["a"] is JObject opifAttributes))
            {
                return;
            }

            var attributes = new JObject();
            Json.AddNonEmptyString(attributes, "guarded", Json.GetString(opifAttributes, "guarded"));
            Json.AddNonEmptyString(attributes, "clipboardFilter", Json.GetString(opifAttributes, "clipboardFilter"));
            Json.AddNonEmptyString(attributes, "multiline", Json.GetString(opifAttributes, "multiline"));
            Json.AddNonEmptyString(attributes, "generate", Json.GetString(opifAttributes, "generate"));
            Json.AddNonEmptyString(attributes, "filterCategoryUUID", Json.GetString(opifAttributes, "filterCategoryUUID"));
            LoadInputTraits(opifAttributes, attributes);
            if (attributes.Count > 0)
            {
                field["a"] = attributes;
            }
        }

        /// <summary>
        /// Nests up to three input-trait keys inside the attributes object, not at field level
        /// where loadFields puts template input traits.
        /// </summary>
        private static void LoadInputTraits(JObject opifAttributes, JObject attributes)
        {
            if (!(opifAttributes["inputTraits"] is JObject opifInputTraits))
            {
                return;
            }

            var inputTraits = new JObject();
            Json.AddNonEmptyString(inputTraits, "keyboard", Json.GetString(opifInputTraits, "keyboard"));
            Json.AddNonEmptyString(inputTraits, "autocorrection", Json.GetString(opifInputTraits, "autocorrection"));
            Json.AddNonEmptyString(inputTraits, "autocapitalization", Json.GetString(opifInputTraits, "autocapitalization"));
            if (inputTraits.Count > 0)
                attributes["inputTraits"] = inputTraits;
        }

        private static void LoadPasswordHistory(JObject details, JObject akcDetails, JObject opvDetails)
        {
            // Collects history from akcDetails and then opvDetails without removing duplicates or
            // sorting.
            var opifOldPasswords = new List<PasswordHistory>();

            // A missing time becomes 0, and a missing value stays null and is written as a JSON
            // null.
            opifOldPasswords.AddRange(Json.GetArray<JObject>(akcDetails, "passwordHistory").Select(x => new PasswordHistory
            {
                Value = Json.GetString(x, "value"),
                Time = Json.GetLong(x, "time") ?? 0,
            }));

            opifOldPasswords.AddRange(Json.GetArray<JObject>(opvDetails, "passwordHistory").Select(x => new PasswordHistory
            {
                Value = Json.GetString(x, "value"),
                Time = Json.GetLong(x, "time") ?? 0,
            }));

            if (opifOldPasswords.Count > 0)
            {
                // Written only when either source had at least one entry.
                details["passwordHistory"] = new JArray(opifOldPasswords.Select(x => new JObject { ["value"] = x.Value, ["time"] = x.Time }));
            }
        }

        /// <summary>
        /// One logger shared by every instance and static method, created from The.LoggerFactory
        /// when the type is initialized.
        /// </summary>
        private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<Import1Pif>();

        /// <summary>
        /// Holds one history entry between reading it from the sources and writing it to details.
        /// </summary>
        private struct PasswordHistory
        {
            public string Value;
            public long Time;
        }
    }
}
