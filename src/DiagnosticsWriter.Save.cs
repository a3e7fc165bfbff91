using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    sealed partial class DiagnosticsWriter
    {
        /// <summary>
        /// Asks where to save the report, then writes it there.
        /// </summary>
        public async Task SaveToFileAsync()
        {
            var dialog = new SaveFileDialog
            {
                FileName = $"Diagnostics report {DateTime.Now:yyyy-MM-dd HH-mm}.txt",
                Filter = "Text files (*.txt)|*.txt",
                DefaultExt = ".txt"
            };
            if (dialog.ShowDialog() != true)
                return;

            var logs = The.Console as IConsoleLogs;
            string version = App.Current.VersionString;
            string text = await Task.Run(() =>
            {
                // Today's lines are written to the log before it is read.
                logs?.FlushAndWait();

                int accountCount;
                using (var db = new Db("counting accounts for a diagnostics report", throwsEditingAccountErrors: false))
                {
                    accountCount = db.Accounts.Count(a => a.AccountType != "#Folder");
                }

                return Write(version, accountCount, logs?.GetLogPaths().OrderBy(x => x).ToList() ?? Enumerable.Empty<string>());
            });

            try
            {
                File.WriteAllText(dialog.FileName, text);
                The.Console.Info($"diagnostics report saved to {dialog.FileName}");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                The.Console.Error($"failed to save the diagnostics report\n{ex}");
                The.Banners.Post("The diagnostics report could not be saved.", BannerStyle.Error);
            }
        }
    }
}
