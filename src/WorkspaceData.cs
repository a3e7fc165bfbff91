using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The data behind every window: accounts with their vaults, categories and items, loaded from
    /// the database, and the state of the main and compact windows. It is created as the
    /// application resource "Workspace". Changes run one at a time on the workspace thread
    /// (RunFast before RunSlow); the screen copies them on the UI thread through Screen.
    /// </summary>
    internal sealed partial class WorkspaceData
    {
        #region Counters

        public readonly WorkspaceCounter RefreshDatabaseCount = new WorkspaceCounter("Database refreshes");
        public readonly WorkspaceCounter RefreshDatabaseTime = new WorkspaceCounter("Database refresh ms");
        public readonly WorkspaceCounter RefreshScreenCount = new WorkspaceCounter("Screen refreshes");
        public readonly WorkspaceCounter RefreshScreenTime = new WorkspaceCounter("Screen refresh ms");
        public readonly WorkspaceCounter SelectDatabaseCount = new WorkspaceCounter("Database selects");
        public readonly WorkspaceCounter UpdateDatabaseCount = new WorkspaceCounter("Database updates");
        public readonly WorkspaceCounter DatabaseTime = new WorkspaceCounter("Database ms");
        public readonly WorkspaceCounter HttpCount = new WorkspaceCounter("HTTP requests");
        public readonly WorkspaceCounter HttpBytes = new WorkspaceCounter("HTTP bytes");
        public readonly WorkspaceCounter HttpTime = new WorkspaceCounter("HTTP ms");
        public readonly WorkspaceCounter ItemIndexCount = new WorkspaceCounter("Items indexed");
        public readonly WorkspaceCounter ItemIndexTime = new WorkspaceCounter("Item index ms");
        public readonly WorkspaceCounter ItemDecryptCount = new WorkspaceCounter("Items decrypted");
        public readonly WorkspaceCounter ItemDecryptTime = new WorkspaceCounter("Item decrypt ms");
        public readonly WorkspaceCounter RichIconDatabaseCount = new WorkspaceCounter("Rich icons saved");
        public readonly WorkspaceCounter RichIconDatabaseBytes = new WorkspaceCounter("Rich icon bytes saved");
        public readonly WorkspaceCounter RichIconDatabaseTime = new WorkspaceCounter("Rich icon save ms");
        public readonly WorkspaceCounter RichIconWebCount = new WorkspaceCounter("Rich icons downloaded");
        public readonly WorkspaceCounter RichIconWebBytes = new WorkspaceCounter("Rich icon bytes downloaded");
        public readonly WorkspaceCounter RichIconWebTime = new WorkspaceCounter("Rich icon download ms");
        public readonly WorkspaceCounter AuthSucceeded = new WorkspaceCounter("Sign-ins succeeded");
        public readonly WorkspaceCounter AuthFailed = new WorkspaceCounter("Sign-ins failed");
        public readonly WorkspaceCounter AuthTime = new WorkspaceCounter("Sign-in ms");
        public readonly WorkspaceCounter NotifierConnects = new WorkspaceCounter("Notifier connects");
        public readonly WorkspaceCounter NotifierFailures = new WorkspaceCounter("Notifier failures");
        public readonly WorkspaceCounter NotifierMessages = new WorkspaceCounter("Notifier messages");
        public readonly WorkspaceCounter ExceptionsThrown = new WorkspaceCounter("Exceptions thrown");
        public readonly WorkspaceCounter ExceptionsUnhandled = new WorkspaceCounter("Exceptions unhandled");

        #endregion

        public Database Database { get; } = new Database();
        public ImageStore ImageStore { get; } = new ImageStore();

        public ScreenData Screen { get; }
        public WorkspaceMaxi Maxi { get; }
        public WorkspaceMini Mini { get; }

        public VersionedList<WorkspaceAccount> Accounts { get; } = new VersionedList<WorkspaceAccount>();
        public VersionedList<ICompilation> Compilations { get; } = new VersionedList<ICompilation>();
        public ICompilation ActiveCompilation { get; private set; } = AllVaults.Instance;
        public WorkspaceVault VaultToAddItems { get; private set; }

        /// <summary>
        /// Opens (creates or migrates) the database; the app awaits it, then schedules the first
        /// load from the database itself.
        /// </summary>
        public Task StartTask { get; }

        private readonly ThreadOnDispatcher WorkspaceThread = new ThreadOnDispatcher("Workspace");
        private string CompilationFilter = "";
        private int IsRefreshFromDatabaseScheduled;
        private readonly object ScreenRefreshLock = new object();
        private Task PendingScreenRefresh;

        private readonly Dictionary<string, WorkspaceImage> RichIconImages = new Dictionary<string, WorkspaceImage>();
        private readonly WorkspaceImage DefaultVaultImage = new WorkspaceImage();
        private readonly WorkspaceImage DefaultAccountImage = new WorkspaceImage();
        private readonly WorkspaceImage DefaultUserImage = new WorkspaceImage();

        public WorkspaceData()
        {
            Maxi = new WorkspaceMaxi(this);
            Mini = new WorkspaceMini(this);
            Screen = new ScreenData(this);
            Compilations.Add(AllVaults.Instance);
            StartTask = StartAsync();
        }

        private async Task StartAsync()
        {
            await Task.Run(() =>
            {
                var operationHistory = new OperationHistory("start database");
                try
                {
                    App.StartDatabase(operationHistory);
                }
                finally
                {
                    operationHistory.Flush(true);
                }
            });
        }

        #region Threads

        /// <summary>
        /// Runs on the workspace thread ahead of any RunSlow work.
        /// </summary>
        public void RunFast(Action action)
        {
            WorkspaceThread.Dispatcher.InvokeAsync(() => Run(action), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Runs on the workspace thread after the RunFast work that is waiting.
        /// </summary>
        public void RunSlow(Action action)
        {
            WorkspaceThread.Dispatcher.InvokeAsync(() => Run(action), DispatcherPriority.Background);
        }

        /// <summary>
        /// As RunSlow; the work continues on the workspace thread after each await.
        /// </summary>
        public void RunSlow(Func<Task> asyncAction)
        {
            WorkspaceThread.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await asyncAction();
                }
                catch (Exception ex)
                {
                    The.Console.Error($"workspace task failed\n{ex}");
                }
            }, DispatcherPriority.Background);
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                The.Console.Error($"workspace task failed\n{ex}");
            }
        }

        #endregion

        #region Refresh

        /// <summary>
        /// Requests that pile up before the refresh starts are served by one refresh.
        /// </summary>
        public void ScheduleRefreshFromDatabase(string reason)
        {
            if (Interlocked.Exchange(ref IsRefreshFromDatabaseScheduled, 1) == 0)
            {
                RunSlow(async () =>
                {
                    IsRefreshFromDatabaseScheduled = 0;
                    await RefreshFromDatabaseAsync(reason);
                });
            }
        }

        /// <summary>
        /// Loads every account with its categories, vaults and items, keeping the existing objects by
        /// database id. The screen copies them before RefreshScreen builds the item lists, because
        /// the item lists are built from what the screen shows.
        /// </summary>
        private async Task RefreshFromDatabaseAsync(string reason)
        {
            var stopwatch = Stopwatch.StartNew();
            var accountRows = Database.GetAccountsCategoriesAndVaults();
            var previousAccounts = Accounts.ToList();
            var accounts = new List<WorkspaceAccount>();
            foreach (var accountRow in accountRows)
            {
                var account = previousAccounts.FirstOrDefault(x => x.AccountId == accountRow.Id) ?? new WorkspaceAccount(this);
                accounts.Add(account);
                account.Refresh(accountRow, accountRows.Count > 1);
            }
            Accounts.ReplaceWhenDifferent(accounts);
            RefreshCompilations();
            RefreshDatabaseCount.Increment();
            RefreshDatabaseTime.Increment(stopwatch.ElapsedMilliseconds);

            await RefreshItemsAsync(reason);
        }

        /// <summary>
        /// Copies the workspace to the screen on the UI thread. Requests made before a waiting copy
        /// starts share it.
        /// </summary>
        public Task RefreshScreenAsync()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return Task.CompletedTask;
            }

            lock (ScreenRefreshLock)
            {
                if (PendingScreenRefresh == null)
                {
                    PendingScreenRefresh = dispatcher.InvokeAsync(() =>
                    {
                        lock (ScreenRefreshLock)
                        {
                            PendingScreenRefresh = null;
                        }
                        ((IRefresh)Screen).Refresh();
                    }, DispatcherPriority.Background).Task;
                }
                return PendingScreenRefresh;
            }
        }

        /// <summary>
        /// Applies a change to the main window (on the calling thread), then shows it. The change
        /// builds the main window's list again itself, so the screen only copies it.
        /// </summary>
        public void SetMaxi(Action change, string reason = null)
        {
            change();
            _ = RefreshScreenAsync();
        }

        #endregion

        #region Compilations

        public void SetActiveCompilation(ICompilation compilation)
        {
            RunFast(() =>
            {
                ActiveCompilation = compilation ?? AllVaults.Instance;
                RefreshVaultToAddItems();
                RefreshScreen("active compilation changed");
            });
        }

        public void SetCompilationFilter(string compilationFilter)
        {
            RunFast(() =>
            {
                CompilationFilter = compilationFilter ?? "";
                RefreshCompilations();
                RefreshScreen("compilation filter changed");
            });
        }

        /// <summary>
        /// All Vaults first, then each account (when there are several) followed by its vaults; the
        /// compilation filter keeps those whose title matches, and always All Vaults.
        /// </summary>
        private void RefreshCompilations()
        {
            var all = new List<ICompilation> { AllVaults.Instance };
            var isMultipleAccounts = Accounts.Count > 1;
            foreach (var account in Accounts)
            {
                if (isMultipleAccounts)
                {
                    all.Add(account.ScreenAccount);
                }
                all.AddRange(account.Vaults.Select(vault => vault.ScreenVault));
            }

            // A vault or account that is gone leaves All Vaults active.
            if (!all.Contains(ActiveCompilation))
            {
                ActiveCompilation = AllVaults.Instance;
            }

            var matcher = new StringMatcher(CompilationFilter);
            Compilations.ReplaceWhenDifferent(all.Where(compilation => compilation == AllVaults.Instance || matcher.IsMatching(compilation.Title)));
            RefreshVaultToAddItems();
        }

        /// <summary>
        /// Among the vaults of the active compilation that allow new items: the only one, else the
        /// one chosen in the settings, else the personal vault, else none, as
        /// ScreenData.SelectVaultToAddItem chooses.
        /// </summary>
        private void RefreshVaultToAddItems()
        {
            var vaults = Accounts.SelectMany(account => account.Vaults).Where(vault => vault.Permissions.CanCreateItem && ActiveCompilation.ContainsVault(vault.ScreenVault)).ToList();
            VaultToAddItems = vaults.Count == 1 ? vaults[0]
                : vaults.FirstOrDefault(vault => vault.VaultId == The.Settings.VaultIdForSaving)
                  ?? vaults.FirstOrDefault(vault => vault.VaultType == "P");
        }

        public WorkspaceVault GetVault(long vaultId) => Accounts.SelectMany(account => account.Vaults).FirstOrDefault(vault => vault.VaultId == vaultId);

        public WorkspaceAccount GetAccount(long accountId) => Accounts.FirstOrDefault(account => account.AccountId == accountId);

        #endregion

        #region Accounts

        public Task AuthorizeAllAsync()
        {
            return Task.WhenAll(Accounts.Where(account => account.IsCloud).Select(account => account.AutoAuthorizeAsync()).ToList());
        }

        public void StartAllSyncs(int delayMilliseconds)
        {
            RunSlow(async () =>
            {
                if (delayMilliseconds > 0)
                {
                    await Task.Delay(delayMilliseconds);
                }
                foreach (var account in Accounts)
                {
                    account.StartSync();
                }
            });
        }

        /// <summary>
        /// Adds an OPVault folder as a local vault: the folder's keys, unlocked with its password,
        /// are kept in the vault attributes and the vault key is kept under the app key. Returns an
        /// error text, or null on success.
        /// </summary>
        public async Task<string> CreateLocalVaultAsync(string title, string password, string folder)
        {
            var appKey = The.AppLock.AppKey;
            if (appKey == null)
            {
                return "Unlock the app to add a vault";
            }

            var (masterKey, overviewKey) = await OpvVaultImport.LoadKeysAsync(folder, password);
            if (masterKey == null || overviewKey == null)
            {
                return "Wrong password or not a vault folder";
            }

            var accountId = await The.Database.GetOrCreateLocalAccountRowIdAsync();
            var now = DateTimeOffset.Now.ToUnixTimeSeconds();
            var vaultUuid = Uuid.CreateShort();
            var vaultKey = new SymmetricKey(vaultUuid, "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));
            var attributes = new JObject
            {
                ["name"] = title,
                ["opvault"] = new JObject
                {
                    ["path"] = folder,
                    ["overviewKey"] = overviewKey.GetData().ToBase64(),
                    ["masterKey"] = masterKey.GetData().ToBase64(),
                },
            };
            var vaultRow = new VaultRow
            {
                AccountId = accountId,
                Uuid = vaultUuid,
                Type = "L",
                ShowInAllVaults = true,
                CreatedAt = now,
                UpdatedAt = now,
                EncAttrs = vaultKey.Encrypt(attributes).ToString(Formatting.None),
            };
            vaultRow.VaultAccess.Add(new VaultAccessRow
            {
                AccountId = accountId,
                CreatedAt = now,
                UpdatedAt = now,
                EncVaultKey = appKey.EncryptAsWithAppKey(vaultKey.ToJson().ToString(Formatting.None)).ToJweString(),
            });
            Database.SendNewVault($"creating local vault {title}", vaultRow);

            ScheduleRefreshFromDatabase($"created local vault {vaultRow.Id}");
            // Runs after the refresh, which creates the local account; its sync reads the folder.
            RunSlow(() => GetAccount(accountId)?.StartSync());
            return null;
        }

        #endregion

        #region Items

        public void SaveEdit(Action afterSave = null)
        {
            RunFast(() =>
            {
                if (Maxi.Details is ItemEditModel editModel)
                {
                    editModel.Commit();
                    SetMaxi(() =>
                    {
                        Maxi.Details = editModel.Item.GetWorkspace().CreateViewDetails();
                        Maxi.Refresh();
                    }, "saved edit");
                }
                afterSave?.Invoke();
            });
        }

        public void SetFavorite(bool isFavorite, IEnumerable<WorkspaceItem> items)
        {
            var itemsToChange = items.Where(item => item.ItemId != 0 && item.WorkspaceVault.Permissions.CanUpdateItem).ToList();
            if (itemsToChange.Count > 0)
            {
                RunSlow(() =>
                {
                    Database.UpdateFavoritesFlag(itemsToChange.Select(item => item.ItemId), isFavorite, DateTimeOffset.Now.ToUnixTimeSeconds());
                    ScheduleRefreshFromDatabase(isFavorite ? "marked items as favorite" : "unmarked favorite items");
                    StartSyncs(itemsToChange);
                });
            }
        }

        public void SetTrashed(bool isTrashed, IEnumerable<WorkspaceItem> items)
        {
            var itemsToChange = items.Where(item => item.ItemId != 0).ToList();
            if (itemsToChange.Count > 0)
            {
                RunSlow(() =>
                {
                    Database.UpdateTrashedFlag(itemsToChange.Select(item => item.ItemId), isTrashed ? 1 : 0, DateTimeOffset.Now.ToUnixTimeSeconds());
                    ScheduleRefreshFromDatabase(isTrashed ? "moved items to trash" : "restored items from trash");
                    StartSyncs(itemsToChange);
                });
            }
        }

        private static void StartSyncs(IEnumerable<WorkspaceItem> items)
        {
            foreach (var account in items.Select(item => item.WorkspaceVault.WorkspaceAccount).Distinct())
            {
                account.StartSync();
            }
        }

        /// <summary>
        /// Writes the items of vaults that allow export to the file (CSV for ".csv", text
        /// otherwise), then shows the file.
        /// </summary>
        public void Export(IEnumerable<WorkspaceItem> items, string fileName)
        {
            var itemsToExport = items.Where(item => item.WorkspaceVault.Permissions.CanExport).ToList();
            RunSlow(() =>
            {
                var exported = 0;
                using (var writer = ExportWriter.Create(fileName))
                {
                    foreach (var item in itemsToExport)
                    {
                        var decryptedItem = item.Decrypt();
                        if (!decryptedItem.IsSuccessfull)
                        {
                            The.Console.Error($"Failed to decrypt item {item.ItemId} for export.");
                            continue;
                        }
                        writer.ExportItem(item, new OverviewRam(decryptedItem.OverviewJson), decryptedItem.DetailsJson);
                        exported++;
                    }
                }
                The.Console.Info($"Exported {exported:n0} of {itemsToExport.Count:n0} items to {fileName}.");
                The.AppHost.OpenFileLocation(fileName);
            });
        }

        /// <summary>
        /// An item picked in the compact window: with a browser, a login opens its site or is
        /// filled; without one, a login opens in the default browser and anything else in the main
        /// window.
        /// </summary>
        public void ActivateMiniItem(WorkspaceItem item)
        {
            var screenItem = item.ScreenItem;
            var categoryUuid = item.WorkspaceCategory?.CategoryUuid;
            var browser = Mini.Browser;
            item.RegisterUsage();

            if (browser == null)
            {
                if (categoryUuid == "001" && item.Urls.Count > 0)
                {
                    Screen.ActivateMaxiItem(screenItem);
                    return;
                }
                The.AppHost.OpenMaxi(new MaxiContext { BringToForeground = true, Item = screenItem, ItemDisplayMode = ItemDisplayModes.View });
                return;
            }

            if (categoryUuid == "001" || categoryUuid == "005")
            {
                var pageDomains = Mini.BrowserUri?.GetNakedDomains();
                // A page that is not the item's site is navigated to the item's first URL instead
                // of being filled.
                if (pageDomains == null || pageDomains.Length <= 1 || FindMatch(screenItem, Mini.BrowserUri, pageDomains).Rank < 0)
                {
                    var uri = ItemViewModel.AsHttpUri(item.Urls.FirstOrDefault()?.Url);
                    if (uri != null)
                    {
                        browser.OpenUrl(item.ItemId, "CurrentTab", uri.ToString(), item.ItemUuid, item.Urls.Select(x => x.NakedDomain));
                    }
                    return;
                }
            }

            browser.CollectDocuments(item.ItemId, "fill");
        }

        #endregion

        #region Images

        /// <summary>
        /// The program holds no pictures of categories, so a category shows none.
        /// </summary>
        public WorkspaceImage TryGetCategoryWorkspaceImage(string categoryUuid) => null;

        public WorkspaceImage GetDefaultVaultImage() => DefaultVaultImage;

        public WorkspaceImage GetDefaultAccountImage() => DefaultAccountImage;

        public WorkspaceImage GetDefaultUserImage() => DefaultUserImage;

        /// <summary>
        /// The rich icon of a site, read from the icons kept in the database.
        /// </summary>
        public ScreenImage TryGetDomainScreenImage(string host) => string.IsNullOrEmpty(host) ? null : GetRichIconImage(host).ScreenImage;

        public ScreenImage TryGetSoftwareScreenImage(string softwareName) => string.IsNullOrEmpty(softwareName) ? null : GetRichIconImage(softwareName).ScreenImage;

        private WorkspaceImage GetRichIconImage(string iconName)
        {
            lock (RichIconImages)
            {
                if (!RichIconImages.TryGetValue(iconName, out var workspaceImage))
                {
                    workspaceImage = new WorkspaceImage();
                    RichIconImages[iconName] = workspaceImage;
                    RunSlow(() =>
                    {
                        workspaceImage.Refresh(iconName, ImageStore, Database.GetRichIcon);
                        if (workspaceImage.Content != null)
                        {
                            RefreshScreen($"rich icon {iconName} loaded");
                        }
                    });
                }
                return workspaceImage;
            }
        }

        #endregion
    }
}
