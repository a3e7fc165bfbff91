/*
 * Collects each exported item as a flat map of column name to text, and writes the whole CSV only
 * on Dispose, because the header must list every column that any item used. ExportItem builds one
 * dictionary per item from the item's overview and details JSON. Dispose then writes the sorted
 * union of all keys as the header, one row per item, and only after that closes the underlying
 * writer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    internal sealed class CsvExportWriter : ExportWriter
    {
        /// <summary>
        /// Holds one dictionary per exported item, in export order. Items differ in their keys, so
        /// columns an item lacks are filled with empty cells at write time.
        /// </summary>
        private readonly List<Dictionary<string, string>> Values = new List<Dictionary<string, string>>();

        public CsvExportWriter(string fileName)
            : base(fileName)
        {
        }

        public override void ExportItem(WorkspaceItem workspaceItem, OverviewRam overview, JObject details)
        {
            var values = new Dictionary<string, string>
            {
                ["uuid"] = workspaceItem.ItemUuid,
                ["ainfo"] = overview.AdditionalInfo,
                ["scope"] = overview.Scope.ToString(),
                ["autosubmit"] = overview.Autosubmit.ToString(),
                ["tags"] = string.Join(" ", overview.Tags),
                ["title"] = overview.Title,
                ["urls"] = string.Join("\n", overview.Urls.Select(x => x.Url))
            };

            values["password"] = Json.GetString(details, "password");
            // History columns are numbered from 1, so two history entries give previousPassword1
            // and previousPassword2.
            var index = 0;
            foreach (var json in Json.GetArray<JObject>(details, "passwordHistory"))
            {
                values[$"previousPassword{++index}"] = Json.GetString(json, "value");
            }

            values["notesPlain"] = Json.GetString(details, "notesPlain");

            // New style sections.
            foreach (var field in Json.GetArray<JObject>(details, "fields").Where(x => !String.IsNullOrEmpty(Json.GetString(x, "designation"))))
            {
                // A field with no name is stored under the empty-string key. A later field with
                // the same name overwrites an earlier one, including fixed keys such as password.
                values[Json.GetString(field, "name") ?? string.Empty] = Json.GetString(field, "value");
            }

            // Old style sections.
            foreach (var section in Json.GetArray<JObject>(details, "sections"))
            {
                var name = Json.GetString(section, "name");
                // Each old-style section adds a column named "section:" plus the section's name,
                // holding its title. A section with no name yields the key "section:".
                values[$"section:{name}"] = Json.GetString(section, "title");
                foreach (var json in Json.GetArray<JObject>(section, "fields"))
                {
                    values[Json.GetString(json, "t") ?? string.Empty] = Json.GetString(json, "v");
                }
            }

            Values.Add(values);
        }

        public override void Dispose()
        {
            // Sorting before Distinct gives an alphabetical header. For example, items with keys
            // {title, uuid} and {password, title} give the header password,title,uuid.
            var keys = Values.SelectMany(v => v.Keys).OrderBy(a => a).Distinct().ToList();

            Writer.WriteLine(String.Join(",", keys.Select(key => $"\"{key.Replace("\"", "\"\"")}\"")));
            var stringBuilder = new StringBuilder();
            foreach (var dictionary in Values)
            {
                // Resetting the length reuses one buffer for every row instead of allocating a new
                // one per item.
                stringBuilder.Length = 0;
                foreach (var key in keys)
                {
                    String value;
                    // A key the item lacks leaves value null, which appends nothing, so that cell
                    // is written as an empty pair of quotes.
                    dictionary.TryGetValue(key, out value);
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(",");
                    }
                    stringBuilder.Append("\"");
                    // Every cell is quoted and inner quotes are doubled, so commas, quotes and
                    // newlines in a value stay inside one field.
                    stringBuilder.Append(value?.Replace("\"", "\"\""));
                    stringBuilder.Append("\"");
                }
                Writer.WriteLine(stringBuilder.ToString());
            }

            // The base call closes the writer, so it must come after all rows are written.
            base.Dispose();
        }
    }
}
