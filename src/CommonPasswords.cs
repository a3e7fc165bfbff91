/*
 * Loads a bundled list of common passwords into a set on a background thread and answers whether a
 * password is on it, ignoring case and surrounding whitespace.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace TalroNix.OnePassword
{
    internal sealed class CommonPasswords
    {
        private readonly HashSet<string> Passwords = new HashSet<string>();

        public bool IsCommon(string password) => Passwords.Contains(Normalize(password));

        public async Task LoadAsync()
        {
            await Task.Run(() =>
            {
                CoreResources.ReadString("TalroNix.OnePassword.Resources.common_passwords.txt", line => Passwords.Add(Normalize(line)));
            });
            The.Console.Info($"Loaded common passwords: {Passwords.Count}.");
        }

        private static string Normalize(string password)
        {
            // Null becomes an empty string, so IsCommon(null) tests the empty entry.
            return password?.Trim().ToLowerInvariant() ?? "";
        }
    }
}
