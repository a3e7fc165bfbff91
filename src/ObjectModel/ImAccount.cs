/*
 * Maps an account into a fixed set of read-only values, either from a local database row or from
 * values passed in directly. The row-based path cleans up the email, tolerates a server address
 * that cannot be parsed, and picks a billing status.
 */
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Rams;
using TalroNix.OnePassword.UI.ViewModels;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
    internal sealed class ImAccount
    {
        public long Id { get; }
        public string Title { get; }
        public string Email { get; }
        public string UserName { get; }
        public string State { get; }
        public string Type { get; }
        public Uri Uri { get; }
        public string Uuid { get; }

        public string BillingStatus { get; }

        /// <summary>
        /// This is true for every Type other than "#Folder", including a null Type, which the
        /// six-argument constructor always leaves.
        /// </summary>
        public bool IsCloud => Type != "#Folder";

        public ImAccount(AccountRow row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));

            Id = row.Id;

            Title = row.TeamName;

            // A null email becomes an empty string, which is then trimmed, passed through
            // The.AppHost.Normalize and lowercased, so addresses that differ only in case compare
            // equal.
            Email = The.AppHost.Normalize((row.UserEmail ?? "").Trim()).ToLowerInvariant();

            UserName = row.UserFirstName + " " + row.UserLastName;

            // Only an absolute address is kept; a relative or empty server value leaves Uri null.
            if (Uri.TryCreate(row.Server ?? "", UriKind.Absolute, out var uri))
            {
                Uri = uri;
            }

            State = row.AccountState;
            Type = row.AccountType;
            Uuid = row.AccountUuid;

            // Takes the status of the first billing entry, or null when the list is missing or
            // empty.
            BillingStatus = row.AccountBilling?.FirstOrDefault()?.Status;
        }

        public ImAccount(long id, string title, string email, string userName, Uri uri, string uuid)
        {
            Id = id;
            Title = title;
            Email = email;
            UserName = userName;
            Uri = uri;
            Uuid = uuid;
        }
    }
}
