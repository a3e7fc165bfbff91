/*
 * Exposes configuration entries stored in the local SQLite database to
 * Microsoft.Extensions.Configuration. Load reads rows whose name starts with a colon into the
 * provider's data. Set updates the in-memory value first and then updates the matching row, or
 * inserts one if none exists.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.IO;
using TalroNix.OnePassword.Core.LocalDatabase;
using System.Runtime.CompilerServices;

namespace TalroNix.OnePassword.LocalDatabase
{
    public sealed class LocalContextConfigurationProvider: ConfigurationProvider
    {
        public LocalContextConfigurationProvider(string databasePath)
        {
            DatabasePath = databasePath;
        }

        public override void Load()
        {
            // With no database file, Load returns before touching Data, so the provider stays
            // empty.
            if (!File.Exists(DatabasePath)) { return; }

            using (var context = new LocalContext(DatabasePath))
            {
                try
                {
                    // The leading colon marks a configuration row and is stripped, so a row named
                    // ":Theme" becomes the key "Theme". A SqliteException leaves Data unchanged,
                    // while ToDictionary needs distinct names.
                    Data = context.Config
                        .Where(x => x.Name.StartsWith(":"))
                        .ToDictionary(
                            x => x.Name.Substring(1), 
                            x => x.Value);
                }
                catch(SqliteException) { }
            }
        }

        public override void Set(string key, string value)
        {
            base.Set(key, value);

            using (var context = new LocalContext())
            {
                // The colon prefix is restored so the row matches the names Load reads.
                key = ":" + key;
                var row = context.Config.FirstOrDefault(x => x.Name == key);

                if (row != null)
                    row.Value = value;
                else
                {
                    row = new ConfigRow { Name = key, Value = value };
                    context.Config.Add(row);
                }
                context.SaveChanges(false);
            }
        }

        private readonly string DatabasePath;
    }
}
