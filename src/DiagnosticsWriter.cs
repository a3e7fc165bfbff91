using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Writes the diagnostics report: the app version, the system, the number of accounts and the
    /// recent logs. It holds no secrets: the logs never contain secret lines.
    /// </summary>
    sealed partial class DiagnosticsWriter
    {
        /// <summary>
        /// Time since the system started.
        /// </summary>
        public static TimeSpan GetSystemUpTime() => TimeSpan.FromMilliseconds(Environment.TickCount64);

        public string Write(string version, int accountCount, IEnumerable<string> logPaths)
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
    }
}
