/*
 * Exports a chosen set of items to a file, as CSV when the name ends in .csv in any letter case
 * and as plain text otherwise. The constructor keeps only item ids; RunAsync re-reads those rows
 * from the local database, matches each to a vault snapshot, decrypts rows from vaults that allow
 * export and hands each result to a formatter. The text formatter writes each item as it arrives,
 * while the CSV formatter buffers all items and writes the file in Dispose, so the file is
 * complete only after the using block ends.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Text;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.Rams;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword
{
    sealed class ExportItemsActivity : IAct
    {
        private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<CopyItemsActivity>();

        /// <summary>
        /// Only ids are kept, so the rows read in RunAsync reflect the database at run time, not
        /// the Item objects passed in.
        /// </summary>
        private readonly List<Int64> ItemsToExport;
        private readonly String FileName;

        public String Tag { get; } = $"Export {Uuid.CreateShort()}";

        public ExportItemsActivity(IEnumerable<Item> itemsToExport, String fileName)
        {
            if (itemsToExport == null)
            {
                throw new ArgumentNullException(nameof(itemsToExport));
            }
            ItemsToExport = itemsToExport.Select(x => x.Id).ToList();
            FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
        }

        public async Task RunAsync()
        {
            // An empty id list returns before any file is created, so nothing is logged or opened.
            if (!ItemsToExport.Any())
            {
                return;
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var i = 0;
            using (var context = new LocalContext())
            {
                var allVaults = The.VaultManager.GetVaultDataSnapshot();
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var itemRows = context.Items
                    .Where(item => ItemsToExport.Contains(item.Id))
                    .ToList();
                Logger.LogInformation("preload {ms}", stopwatch.Elapsed);
                ExportFormatter exportFormatter;
                switch (Path.GetExtension(FileName).ToLowerInvariant())
                {
                    case ".csv":
                        exportFormatter = new CsvExportFormatter(FileName);
                        break;
                    default:
                        exportFormatter = new TextExportFormatter(FileName);
                        break;
                }
                // Disposing the formatter closes the writer; for CSV it also writes all buffered
                // rows, which still happens if the loop throws.
                using (var formatter = exportFormatter)
                {
                    foreach (var itemRow in itemRows)
                    {
                        // Items whose vault is absent from the snapshot or lacks export permission
                        // are skipped silently and not counted; a failed decrypt is logged and
                        // skipped. With 5 ids, 1 in a non-exportable vault and 1 failing
                        // decryption, the log reads 3/5.
                        var vault = allVaults.FirstOrDefault(x => x.Id == itemRow.VaultId);
                        if (vault?.Permissions.CanExport == true)
                        {
                            var result = vault.DecryptItemRowAsync(itemRow);
                            if (!result.IsSuccessfull)
                            {
                                Logger.LogError("Failed to decrypt I{originalItemId}!", itemRow.Id);
                                continue;
                            }
                            formatter.ExportItem(itemRow, result.Overview, result.Details);
                            i++;
                        }
                    }
                }
            }
            // Total is the number of ids requested, not rows found, so ids missing from the
            // database also widen the gap.
            Logger.LogInformation("Exported {exported}/{total} items to {fileName} in {ms:n0} ms.", i, ItemsToExport.Count, FileName, watch.ElapsedMilliseconds);
            The.AppHost.OpenFileLocation(FileName);
        }

        private abstract class ExportFormatter : IDisposable
        {
            /// <summary>
            /// Opened in the constructor and closed by Dispose; subclasses write through it.
            /// </summary>
            protected StreamWriter Writer;

            public abstract void ExportItem(ItemRow row, ItemOverview overview, JObject details);

            public virtual void Dispose()
            {
                Writer.Dispose();
            }

            protected ExportFormatter(String fileName)
            {
                Writer = new StreamWriter(fileName);
            }
        }

        private sealed class CsvExportFormatter : ExportFormatter
        {
            /// <summary>
            /// One dictionary per exported item, in export order; kept until Dispose because the
            /// header needs the union of keys from every item.
            /// </summary>
            private readonly List<Dictionary<String, String>> Values = new List<Dictionary<string, string>>();

            public CsvExportFormatter(String fileName) : base(fileName)
            {
            }

            public sealed override void ExportItem(ItemRow row, ItemOverview overview, JObject details)
            {
                var values = new Dictionary<String, String>()
                {
                    ["uuid"] = row.Uuid,
                    ["ainfo"] = overview.AdditionalInfo,
                    ["scope"] = overview.Scope.ToString(),
                    ["ps"] = overview.PasswordStrength.ToString(),
                    ["autosubmit"] = overview.AutoSubmit.ToString(),
                    ["tags"] = String.Join(" ", overview.Tags),
                    ["title"] = overview.Title,
                    ["urls"] = String.Join("\n", overview.Urls.Select(x => x.Url)),
                };
                // Later assignments overwrite earlier ones with the same key, so a custom field or
                // section field named like a built-in column replaces it in that row.
                values["password"] = details.GetString("password");
                var u = 0;
                foreach (var section in details.GetArray<JObject>("passwordHistory"))
                {
                    // History entries become previousPassword1, previousPassword2 and so on,
                    // numbered from 1 in array order.
                    values[$"previousPassword{++u}"] = section.GetString("value");
                }
                values["notesPlain"] = details.GetString("notesPlain");
                // Only top-level fields with a designation are exported; a field with no name is
                // stored under the empty key.
                foreach (var field in details.GetArray<JObject>("fields").Where(x => !String.IsNullOrEmpty(x.GetString("designation"))))
                {
                    values[field.GetString("name") ?? ""] = field.GetString("value");
                }
                foreach (var section in details.GetArray<JObject>("sections"))
                {
                    var name = section.GetString("name");
                    // Section titles get a section: prefix, but the section's fields use their
                    // bare t values as keys, so same-named fields in different sections collide
                    // and the last one wins.
                    values[$"section:{name}"] = section.GetString("title");
                    foreach (var field in section.GetArray<JObject>("fields"))
                    {
                        values[field.GetString("t") ?? ""] = field.GetString("v");
                    }
                }
                Values.Add(values);
            }

            public sealed override void Dispose()
            {
                // Collects every key used by any item, sorted and de-duplicated, into one shared
                // column order; an item lacking a key gets an empty quoted cell there.
                var keys = Values
                    .SelectMany(v => v.Keys, (v, key) => new { v, key })
                    .OrderBy(a => a.key)
                    .Select(a => a.key)
                    .Distinct()
                    .ToList();
                // Header names are written unquoted, while every data cell is quoted with inner
                // quotes doubled, so a value a"b becomes "a""b".
                Writer.WriteLine(String.Join(",", keys));
                var sb = new StringBuilder();
                foreach (var values in Values)
                {
                    sb.Length = 0;
                    foreach (var key in keys)
                    {
                        values.TryGetValue(key, out String value);
                        if (sb.Length > 0)
                        {
                            sb.Append(",");
                        }
                        sb.Append("\"");
                        sb.Append(value?.Replace("\"", "\"\""));
                        sb.Append("\"");
                    }
                    Writer.WriteLine(sb.ToString());
                }
                // Rows must be written before the base class disposes the writer.
                base.Dispose();
            }
        }

        private sealed class TextExportFormatter : ExportFormatter
        {
            public TextExportFormatter(String fileName) : base(fileName)
            {
            }

            public override void ExportItem(ItemRow row, ItemOverview overview, JObject details)
            {
                // Each item is a block of label=value lines ending with a blank line; uuid is
                // always written, other lines only when their value is non-empty.
                Writer.WriteLine("uuid=" + row.Uuid);
                Write("title", overview.Title);
                Write("category", row.CategoryUuid);
                Write("ainfo", overview.AdditionalInfo);
                Write("scope", overview.Scope.ToString());
                Write("autoSubmit", overview.AutoSubmit.ToString());
                Write("tags", string.Join(", ", overview.Tags));
                foreach (var url in overview.Urls)
                {
                    Write(String.IsNullOrEmpty(url.Label) ? "website" : url.Label, url.Url);
                }
                Write("password", details.GetString("password"));
                var u = 0;
                foreach (var section in details.GetArray<JObject>("passwordHistory"))
                {
                    Write($"previousPassword{++u}", section.GetString("value"));
                }
                Write("notesPlain", details.GetString("notesPlain"));
                foreach (var field in details.GetArray<JObject>("fields").Where(x => !String.IsNullOrEmpty(x.GetString("designation"))))
                {
                    var name = field.GetString("name");
                    Write(name, field.GetString("value"));
                }
                foreach (var section in details.GetArray<JObject>("sections"))
                {
                    // Each section opens with a section= line when it has a title, followed by its
                    // fields as t=v.
                    Write("section", section.GetString("title"));
                    foreach (var field in section.GetArray<JObject>("fields"))
                    {
                        Write(field.GetString("t"), field.GetString("v"));
                    }
                }
                Writer.WriteLine();
            }

            private void Write(String label, String value)
            {
                if (!String.IsNullOrEmpty(value))
                {
                    Writer.WriteLine($"{label}={value}");
                }
            }
        }

    }
}
