/*
 * Loads a list of common passwords from an embedded resource into a set, so that IsCommon can test
 * whether a password is common. Entries and queries are both trimmed and lowercased, so the match
 * ignores case and surrounding whitespace. Until LoadAsync has finished, the set is empty and
 * IsCommon reports false for everything.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class CommonPasswords : ICommonPasswords
    {
        public bool IsCommon(string password) => Passwords.Contains(Normalize(password));

        public async Task LoadAsync()
        {
            // The resource is read on a thread-pool thread, and each line is added to the set as
            // it is read.
            await Task.Run(()=>{
                CoreResources.ReadString(
                 "TalroNix.OnePassword.Resources.common_passwords.txt",
                 line => Passwords.Add(Normalize(line)));
            });
            Logger.LogInformation("Loaded common passwords: {count}.", Passwords.Count);
        }

        /// <summary>
        /// A null password becomes "", which matches only if an empty line was loaded.
        /// </summary>
        private static string Normalize(string password) => password?.Trim().ToLowerInvariant() ?? "";
        private readonly HashSet<string> Passwords = new HashSet<string>();

        private static readonly ILogger Logger=The.LoggerFactory.CreateLogger<CommonPasswords>();
    }
}
