/*
 * Gathers a per-account summary from the local database and packs it with device details into a
 * compact JSON object. It then opens a support page whose query string carries that JSON as
 * base64url text. The database work runs on a worker thread through Task.Run, and the executed
 * command opens the page without a reference.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    internal sealed class GetHelpCommand : AsyncCommandBase
    {
        public static async Task OpenSupportAsync(string ticketReference)
        {
            // ToList runs the query inside the using block, so the Db is still open while the
            // per-account counts are evaluated; a deferred query would only run after disposal.
            var accounts = await Task.Run(() =>
            {
                using (var db = new Db("reporting accounts via Get Help"))
                {
                    // An item counts as rejected only when its rejected build is set, non-zero and
                    // different from this build, so rejections recorded against the current build
                    // are left out.
                    var buildVersion = int.Parse("496");

                    // All accounts
                    return db.Accounts.Where(a => a.AccountType != "#Folder")
                                      .Select(a => new
                                      {
                                          a.AccountType,
                                          a.Server,
                                          UserName = a.UserFirstName + " " + a.UserLastName,
                                          TeamName = a.TeamName,
                                          a.UserEmail,
                                          a.AccountUuid,
                                          a.UserUuid,

                                          // Rejected items in this account
                                          RejectedItems = db.Items.Where(i => i.Vault.AccountId == a.Id &&
                                                                        (i.RejectedBuildVersion != null &&
                                                                         i.RejectedBuildVersion != 0 &&
                                                                         i.RejectedBuildVersion != (long)buildVersion))
                                                                .Count(),

                                          // Unsynced items waiting to be pushed to server in this account
                                          UnsyncedItems = db.Items.Where(i => i.Vault.AccountId == a.Id &&
                                                                        i.LocalEditCount != 0)
                                                                .Count()
                                      })
                                      .ToList();
                }
            });

            // Each account becomes one object in the accounts array with its rejected and unsynced
            // counts; the device model reports the process bitness, not the machine's.
            var json = new JObject
            {
                ["version"] = 1,
                ["platform"] = "Windows",
                ["appVersion"] = "6.8.496",
                ["build"] = int.Parse("496"),
                ["device"] = new JObject
                {
                    ["name"] = Environment.MachineName,
                    ["model"] = Environment.Is64BitProcess ? "x64" : "x86",
                    ["os"] = Environment.OSVersion.ToString(),
                    ["clientVersion"] = App.Current.VersionString,
                },
                ["accounts"] = new JArray(accounts.Select(a => new JObject
                {
                    ["type"] = a.AccountType,
                    ["domain"] = a.Server,
                    ["name"] = a.UserName,
                    ["email"] = a.UserEmail,
                    ["accountUuid"] = a.AccountUuid,
                    ["userUuid"] = a.UserUuid,
                    ["rejectedItems"] = a.RejectedItems,
                    ["unsyncedItems"] = a.UnsyncedItems
                }))
            };

            string url;
            // A non-blank reference is added as the mask field and selects the contact page; a
            // null, empty or whitespace reference selects the general page.
            if (!string.IsNullOrWhiteSpace(ticketReference))
            {
                json["mask"] = ticketReference;
                url = "https://support.vendor.example/contact/?d=";
            }
            else
            {
                url = "https://support.vendor.example/?d=";
            }

            // The JSON is serialized without indentation, turned into UTF-8 bytes and base64url
            // encoded, whose characters can sit in a query string as they are.
            await The.AppHost.OpenUriAsync(url + json.ToString(Newtonsoft.Json.Formatting.None).ToBytesFromUtf8().ToBase64UrlEncoded());
            return;
        }

        protected override async Task ExecuteAsync()
        {
            // Null takes the general support page branch.
            await OpenSupportAsync(null);
        }
    }
}
