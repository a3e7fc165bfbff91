/*
 * Writes each exported item straight to the file as a block of label=value lines, followed by a
 * blank line. Lines come in a fixed order: uuid, overview values, one line per URL, passwords,
 * notes, new-style fields, then old-style sections with their fields.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    internal sealed class TextExportWriter : ExportWriter
    {
        public TextExportWriter(string fileName)
            : base(fileName)
        {
        }

        public override void ExportItem(WorkspaceItem workspaceItem, OverviewRam overview, JObject details)
        {
            // The uuid line is written directly rather than through Write, so it appears even when
            // the uuid is empty.
            Writer.WriteLine($"uuid={workspaceItem.ItemUuid}");
            Write("title", overview.Title);
            Write("category", workspaceItem.WorkspaceCategory?.CategoryUuid);
            Write("ainfo", overview.AdditionalInfo);
            Write("scope", overview.Scope.ToString());
            Write("autoSubmit", overview.Autosubmit.ToString());
            Write("tags", string.Join(", ", overview.Tags));

            foreach (var url in overview.Urls)
            {
                // A URL without a label is written under "website". Several URLs give several
                // lines, even when their labels repeat.
                Write(string.IsNullOrEmpty(url.Label) ? "website" : url.Label, url.Url);
            }

            Write("password", Json.GetString(details, "password"));
            var index = 0;
            foreach (var json in Json.GetArray<JObject>(details, "passwordHistory"))
            {
                // History entries are numbered from 1, so the first entry is written as
                // previousPassword1.
                Write($"previousPassword{++index}", Json.GetString(json, "value"));
            }

            Write("notesPlain", Json.GetString(details, "notesPlain"));

            // New style sections.
            foreach (var field in Json.GetArray<JObject>(details, "fields").Where(x => !String.IsNullOrEmpty(Json.GetString(x, "designation"))))
            {
                var id = Json.GetString(field, "id");
                var name = Json.GetString(field, "name");

                Write(name, Json.GetString(field, "value"));
            }

            // Old style sections.
            foreach (var section in Json.GetArray<JObject>(details, "sections"))
            {
                Write("section", Json.GetString(section, "title"));
                foreach (var json in Json.GetArray<JObject>(section, "fields"))
                {
                    Write(Json.GetString(json, "t"), Json.GetString(json, "v"));
                }
            }

            Writer.WriteLine();
        }

        private void Write(string label, string value)
        {
            // A null or empty value produces no line at all. A value containing a newline is
            // wrapped in double quotes so it reads as one entry spanning several lines.
            if (!String.IsNullOrEmpty(value))
            {
                Writer.WriteLine($"{label}={(value.Contains("\n") ? $"\"{value}\"" : value)}");
            }
        }
    }
}
