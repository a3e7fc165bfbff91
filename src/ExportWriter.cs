/*
 * Picks the export format from the file's extension and gives each subclass a StreamWriter opened
 * on that file, which Dispose closes.
 */
using System;
using System.IO;

namespace TalroNix.OnePassword
{
    internal abstract class ExportWriter : IDisposable
    {
        protected StreamWriter Writer;

        public abstract void ExportItem(WorkspaceItem workspaceItem, OverviewRam overview, Newtonsoft.Json.Linq.JObject details);

        public static ExportWriter Create(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            // Only a .csv extension, in any letter case, selects CSV. Any other extension, or
            // none, falls back to plain text.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".csv":
                    return new CsvExportWriter(fileName);
                default:
                    return new TextExportWriter(fileName);
            }
        }

        public virtual void Dispose()
        {
            Writer.Dispose();
        }

        protected ExportWriter(string fileName)
        {
            Writer = new StreamWriter(fileName);
        }
    }
}
