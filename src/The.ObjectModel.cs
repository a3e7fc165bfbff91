using System;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The services of the ObjectModel classes and the screens on them. They are a
    /// half of their own, so that The.cs builds whether or not those classes do.
    /// </summary>
    static partial class The
    {
        public static ILoggerFactory LoggerFactory { get; } = new Microsoft.Extensions.Logging.LoggerFactory();
        public static ILogger Logger { get; } = LoggerFactory.CreateLogger("The");
        public static AccountManager AccountManager { get; } = new AccountManager();
        public static VaultManager VaultManager { get; } = new VaultManager();
        public static ItemManager ItemManager { get; } = new ItemManager();
        public static ActManager ActManager { get; } = new ActManager();
        public static IRouter Router { get; } = new UiRouter();

        /// <summary>
        /// The listener of the workspace's account of the same row (its session's), so that an
        /// account keeps one notifier connection; null while the workspace lacks the account.
        /// </summary>
        public static AccountNotificationsListener CreateTeamAccountNotificationsListener(long accountId)
        {
            return App.Current.Workspace.GetAccount(accountId)?.Session?.NotificationsListener;
        }

        /// <summary>
        /// Adds what a device registration tells of this app and machine, as the workspace's
        /// account registers its device with the same uuid.
        /// </summary>
        public static void PopulateDeviceJson(JObject json)
        {
            json.Merge(WorkspaceAccount.GetDeviceJson((string)json["uuid"]));
        }
    }
}
