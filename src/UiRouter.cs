using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Desktop;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword
{
    internal sealed class UiRouter : IRouter
    {
        private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<UiRouter>();

        private ParsedUrl ParsedUrl;
        /// <summary>
        /// This is replaced at the start of each Show call, where the previous source is cancelled
        /// and disposed.
        /// </summary>
        private CancellationTokenSource CurrentNavigation;

        public string GetUrlWithPrivacy()
        {
            // This works on a ParsedUrl built from the current URL's string, not on the field that
            // the route methods read.
            var parsedUrl = new ParsedUrl(ParsedUrl?.ToString());
            EnforcePrivacy(parsedUrl.Values, "secretKey");
            EnforcePrivacy(parsedUrl.Values, "domain");
            EnforcePrivacy(parsedUrl.Values, "email");
            EnforcePrivacy(parsedUrl.Values, "password");
            EnforcePrivacy(parsedUrl.Values, "tag");
            EnforcePrivacy(parsedUrl.Values, "q");
            string url;

            try
            {
                var uriBuilder = new UriBuilder(parsedUrl.ToString());
                // The query is rebuilt from the masked values. Values are URL-encoded, but keys
                // are written as they are.
                uriBuilder.Query = string.Join("&", parsedUrl.Values.Select(arg => string.Format("{0}={1}", arg.Key, WebUtility.UrlEncode(arg.Value))));
                url = uriBuilder.Uri.ToString();
            }
            catch (UriFormatException)
            {
                // The fallback keeps only the scheme and path parts, so no query values reach the
                // log.
                url = string.Format("{0}://{1}", ParsedUrl.Scheme, string.Join("/", ParsedUrl.Parts));
            }

            return url;
        }

        public async Task SetDestinationAsync(string url, bool createWindowIfNotExists = false)
        {
            // Without a MaxiWindow, the URL is either opened in a new window or dropped, and
            // dropping it clears ParsedUrl.
            if (!(Application.Current.MainWindow is MaxiWindow))
            {
                if (createWindowIfNotExists)
                {
                    The.AppHost.OpenMaxi(null);
                }
                else
                {
                    ParsedUrl = null;
                    return;
                }
            }

            ParsedUrl = new ParsedUrl(url);

            // For a team-account/add link with its own scheme, email, key and server are
            // URL-encoded and passed to team sign-in. Any missing value is passed as an empty
            // string.
            if (ParsedUrl.Scheme == "onepassword" && ParsedUrl.GetPart(0) == "team-account" && ParsedUrl.GetPart(1) == "add")
            {
                var email = WebUtility.UrlEncode(ParsedUrl.GetValue("email") ?? "");
                var secretKey = WebUtility.UrlEncode(ParsedUrl.GetValue("key") ?? "");
                var domain = WebUtility.UrlEncode(ParsedUrl.GetValue("server") ?? "");
                The.AppHost.ShowTeamSignIn(domain, email, secretKey, null, null);
            }
            else if (ParsedUrl.Scheme != "op")
            {
                Logger.LogError("URL {url} has wrong scheme, redirecting to default!", GetUrlWithPrivacy());
                await SetDestinationAsync("op://show");
            }
            else if (await TryAutoRouteAsync())
            {
                Logger.LogInformation("Routed to {url}.", GetUrlWithPrivacy());
            }
            else
            {
                Show();
                Logger.LogWarning("Routed to default vault for {url}.", GetUrlWithPrivacy());
            }
        }

        [Route("window/show", Unlock.Insecure)]
        public async Task WindowShowAsync()
        {
            // Passes true so that a missing main window is opened before routing.
            await SetDestinationAsync("op://show", true);
        }

        [Route("password/change", Unlock.Insecure)]
        public void PasswordChange()
        {
            ShowPage(() => new ChangeMasterPasswordPage());
        }

        [Route("show", Unlock.Required)]
        public void Show()
        {
            // Cancels the previous navigation so that an older Show still in progress stops at its
            // next cancellation check.
            if (CurrentNavigation != null)
            {
                CurrentNavigation.Cancel();
                CurrentNavigation.Dispose();
            }
            CurrentNavigation = new CancellationTokenSource();
            var navigation = CurrentNavigation.Token;

            var displayMode = GetItemDisplayMode();
            // This is read before ShowPage so that SetDataContext below can tell whether the page
            // is new.
            var currentPage = GetCurrentContent<MainPage>();
            var mainPage = ShowPage(() => new MainPage());
            if (mainPage == null)
                return;
            long itemId;
            // A missing, unparseable or zero vault value falls back to the last vault used.
            if (!long.TryParse(ParsedUrl.GetValue("vault"), out long vaultId) || vaultId == 0)
            {
                vaultId = Config.One.LastVaultId;
            }

            // This is null only when the vault snapshot is empty.
            var vaultData = FindVaultOrDefault(vaultId);
            if (vaultData == null)
            {
                Logger.LogWarning("No vaults found and destination {url} is unreachable.", GetUrlWithPrivacy());
                NoUsableVault();
                return;
            }

            if (vaultData is TeamVaultData teamVault)
            {
                if (!teamVault.Permissions.CanRead)
                {
                    Logger.LogWarning("No permission to read V{vaultId}!", teamVault.Id);
                    NoUsableVault();
                    return;
                }

                // A team vault without update permission is shown read-only, whatever mode the URL
                // asks for.
                if (!teamVault.Permissions.CanUpdateItem)
                {
                    displayMode = ItemDisplayModes.View;
                }
            }

            // This is stored before the refresh, so the chosen vault becomes the fallback for
            // later URLs that name none.
            Config.One.LastVaultId = vaultData.Id;
            The.ItemManager.Refresh();

            if (navigation.IsCancellationRequested)
            {
                // This is the first of three cancellation checkpoints, and log event ids 1, 2 and
                // 4 tell them apart.
                Logger.LogInformation(1, "Cancelled main page for {url}.", GetUrlWithPrivacy());
                return;
            }

            var displayContext = mainPage.DisplayContext;
            displayContext.DisplayMode = displayMode;
            // These flags are on whenever GetValue returns any non-null value, whatever its text.
            displayContext.ShowFavoritesOnly = ParsedUrl.GetValue("favoritesOnly") != null;
            displayContext.ShowTrashed = ParsedUrl.GetValue("trashed") != null;
            displayContext.ShowRefused = ParsedUrl.GetValue("refused") != null;
            displayContext.ShowChanged = ParsedUrl.GetValue("changed") != null;
            displayContext.CategoryUuid = ParsedUrl.GetValue("category");
            displayContext.FilterByTag = ParsedUrl.GetValue("tag");
            displayContext.FilterText = ParsedUrl.GetValue("q")?.Trim();
            displayContext.SortRule = SortRule.Get(ParsedUrl.GetValue("sort"));
            // The vault filter is reset to the single vault id only when the URL names a vault and
            // the filter is not already exactly that id.
            if (!ParsedUrl.GetValue("vault").IsNullOrEmpty()
                && !displayContext.FilterByVaultId.SequenceEqual(new[] {vaultId}))
            {
                displayContext.FilterByVaultId.Clear();
                displayContext.FilterByVaultId.Add(vaultId);
            }

            mainPage.IsVaultListOpen = false;
            mainPage.OnWorkContentChanged();

            // Pending refreshes run before Items is searched for the requested item.
            displayContext.RefreshIfPending();

            // A missing or unparseable item id, or one not found in Items, clears the selection.
            if (long.TryParse(ParsedUrl.GetValue("item"), out itemId))
            {
                displayContext.CurrentItem = displayContext.Items.FirstOrDefault(x => x.Id == itemId);
            }
            else
            {
                displayContext.CurrentItem = null;
            }

            if (navigation.IsCancellationRequested)
            {
                Logger.LogInformation(2, "Cancelled main page for {url}.", GetUrlWithPrivacy());
                return;
            }

            displayContext.RefreshIfPending();

            if (navigation.IsCancellationRequested)
            {
                Logger.LogInformation(4, "Cancelled main page for {url}.", GetUrlWithPrivacy());
                return;
            }

            // With an item selected, the URL's mode, or View for a read-only team vault, is
            // applied again.
            if (displayContext?.CurrentItem != null)
            {
                displayContext.DisplayMode = displayMode;
            }

            // The argument is true when the page differs from the content shown before this call.
            mainPage.SetDataContext(mainPage != currentPage);
            System.Windows.Window.GetWindow(mainPage)?.Activate();
        }

        private void NoUsableVault()
        {
            // Do not redirect if there is at least one vault to which we have access.
            using (var context = new LocalContext())
            {
                if (context.Vaults.Count() > 0)
                    return;
            }

            // Team sign-in is shown only when there is at most one account and the vault snapshot
            // is empty. Otherwise nothing changes.
            if (The.AccountManager.AccountsCount <= 1 && The.VaultManager.GetVaultDataSnapshot().Count == 0)
            {
                ShowPage(() => new TeamSignInView());
            }
        }

        private T GetCurrentContent<T>() where T : FrameworkElement
        {
            // Returns null when the main window is not a MaxiWindow or its content is not a T.
            return (Application.Current.MainWindow as MaxiWindow)?.SecureContentControl.GetSecuredContent() as T;
        }

        private T ShowPage<T>(Func<T> createPage) where T : FrameworkElement
        {
            if (!(Application.Current?.MainWindow is MaxiWindow window))
                return null;

            // Existing content of type T is reused. Otherwise a new page is created, and the
            // creator always returns that same instance.
            var page = window.SecureContentControl.GetSecuredContent() as T;
            if (page == null)
            {
                page = createPage();
                window.SecureContentControl.SetSecuredContentCreator(() => page);
            }

            return page;
        }

        private ItemDisplayModes GetItemDisplayMode()
        {
            // The match is case-insensitive, and a missing or unknown mode gives None.
            switch (ParsedUrl.GetValue("mode")?.ToLowerInvariant())
            {
                case "edit":
                    return ItemDisplayModes.Edit;
                case "view":
                    return ItemDisplayModes.View;
                default:
                    return ItemDisplayModes.None;
            }
        }

        private VaultData FindVaultOrDefault(long vaultId)
        {
            // Ranks the requested vault 0 and all others 1. OrderBy is stable, so with snapshot
            // ids 3, 7 and 9, a request for 7 returns 7 and a request for 42 returns 3.
            var ordered = from vault in The.VaultManager.GetVaultDataSnapshot()
                          select new {vault, rank = vault.Id == vaultId ? 0 : 1}
                          into a
                          orderby a.rank
                          select a.vault;

            return ordered.FirstOrDefault();
        }

        private async Task<bool> TryAutoRouteAsync()
        {
            // DeclaredMethods covers only methods declared on UiRouter, public or not.
            foreach (var method in GetType().GetTypeInfo().DeclaredMethods)
            {
                var parameters = method.GetParameters();
                var parameterValues = new object[parameters.Length];

                // Only routes that have exactly as many parts as the URL, and at least as many
                // parts as the method has parameters, are tried.
                foreach (var route in method.GetCustomAttributes<RouteAttribute>().Where(route => route.Parts.Length >= parameters.Length && route.Parts.Length == ParsedUrl.PartsCount))
                {
                    var isMatch = true;

                    for (var i = 0; i < route.Parts.Length; i++)
                    {
                        var part = route.Parts[i];

                        // An @name part binds the URL part at the same position to the parameter
                        // with that name. For example, route parts vault and @id against URL parts
                        // vault and 12, with a long id, give 12L. Text that cannot convert makes
                        // Convert.ChangeType throw FormatException out of the router.
                        if (part.StartsWith("@"))
                        {
                            var parameterName = part.Substring(1);
                            var parameterIndex = -1;

                            for (var j = 0; j < parameters.Length; j++)
                            {
                                if (parameters[j].Name == parameterName)
                                {
                                    parameterIndex = j;
                                    break;
                                }
                            }

                            if (parameterIndex >= 0)
                            {
                                parameterValues[parameterIndex] = Convert.ChangeType(ParsedUrl.GetPart(i), parameters[parameterIndex].ParameterType);
                            }
                            else
                            {
                                // A placeholder with no matching parameter name rejects this
                                // route.
                                isMatch = false;
                                break;
                            }
                        }
                        else if (part != ParsedUrl.GetPart(i))
                        {
                            isMatch = false;
                            break;
                        }
                    }

                    if (!isMatch)
                        continue;

                    // The first matching route wins, but the welcome check runs before it and can
                    // take over the navigation.
                    if (await ShowWelcomeWhenAppKeyDoesNotExistsAsync())
                    {
                        return true;
                    }

                    // Async route methods are awaited, while void ones return null from Invoke and
                    // need no wait.
                    if (method.Invoke(this, parameterValues) is Task task)
                        await task;

                    return true;
                }
            }

            return false;
        }

        private async Task<bool> ShowWelcomeWhenAppKeyDoesNotExistsAsync()
        {
            // Without an app key, team sign-in is shown and routing stops.
            if (!The.AppLock.Exists())
            {
                The.AppHost.ShowTeamSignIn(null, null, null, null, null);
                Logger.LogWarning("Redirected to welcome for {url} as there is no app key.", GetUrlWithPrivacy());
                return true;
            }

            if (!The.VaultManager.GetVaultDataSnapshot().Any())
            {
                // An empty snapshot is checked against the local database on a thread-pool task,
                // and any vault there lets routing go on.
                var hasVault = await Task.Run(() =>
                 {
                     using (var context = new LocalContext())
                     {
                         return context.Vaults.Any();
                     }
                 });

                if (hasVault)
                {
                    return false;
                }

                The.AppHost.ShowTeamSignIn(null, null, null, null, null);
                Logger.LogWarning("Redirected to welcome for {url} as there are no vaults.", GetUrlWithPrivacy());
                return true;
            }

            return false;
        }

        private static void EnforcePrivacy(Dictionary<string, string> dictionary, string key)
        {
            if (dictionary.ContainsKey(key))
            {
                // Keys are never added, so the masked URL has no more values than the real one.
                dictionary[key] = "...";
            }
        }
    }
}
