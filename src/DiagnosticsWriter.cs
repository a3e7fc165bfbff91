using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Writes the diagnostics report: the app version, the system, the number of accounts and the
    /// recent logs. It holds no secrets: the logs never contain secret lines.
    /// </summary>
    sealed class DiagnosticsWriter
    {
        /// <summary>
        /// Time since the system started.
        /// </summary>
        public static TimeSpan GetSystemUpTime() => TimeSpan.FromMilliseconds(Environment.TickCount64);

        string Write(string version, int accountCount, IEnumerable<string> logPaths)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Diagnostics report, {DateTimeOffset.Now:u}");
            sb.AppendLine($"app: {version}, {(Environment.Is64BitProcess ? 64 : 32)} bit");
            sb.AppendLine($".NET: {Environment.Version}");
            sb.AppendLine($"OS: {Environment.OSVersion}, {(Environment.Is64BitOperatingSystem ? 64 : 32)} bit, system uptime: {GetSystemUpTime()}");
            sb.AppendLine($"accounts: {accountCount}");

            foreach (var logPath in logPaths)
            {
                sb.AppendLine();
                sb.AppendLine($"log {Path.GetFileName(logPath)}:");
                try
                {
                    // The console may be appending to today's log, so the file is shared for writing.
                    using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var reader = new StreamReader(stream))
                    {
                        sb.AppendLine(reader.ReadToEnd());
                    }
                }
                catch (IOException ex)
                {
                    sb.AppendLine($"unreadable: {ex.Message}");
                }
            }

            return sb.ToString();
        }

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
                using (var db = new Db("counting accounts for a diagnostics report"))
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
