/*
 * Handlers for a developer console. Each public static method is one command, run without
 * arguments. Some print in-memory state, such as item statistics, HockeyApp client details and
 * memory use around a forced GC. Others switch global debug hooks: raw browser-message logging,
 * Brain.DebugOutput and the Sgx status override. Anything that creates WPF windows, changes the
 * banner collection or reads the selected item is sent through The.AppHost.RunOnUIThread, because
 * those objects need the UI thread. The mark commands edit the selected item's row in the local
 * database and then call The.ItemManager.Reset().
 */
using TalroNix.OnePassword.Browsers;
using TalroNix.OnePassword.Core;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI;
using TalroNix.OnePassword.Desktop;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.HockeyApp;
using System.Windows.Controls;
using TalroNix.OnePassword.Rams;

namespace TalroNix.OnePassword.Console
{
  sealed class ConsoleCommands
  {
    /// <summary>
    /// Static logger for these commands; Expire and the mark commands write to it.
    /// </summary>
    private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<ConsoleCommands>();

    public static void Data()
    {
      var vaults = The.VaultManager.GetVaultsSnapshot();
      // The item sequence is materialized once, so all the statistics below come from the same
      // snapshot.
      var items = The.ItemManager.GetAllItems().ToList();

      System.Console.WriteLine("RAM data");
      // The format ",15:n0" right-aligns each count in 15 characters with group separators, so
      // 12345 prints as "         12,345".
      System.Console.WriteLine($"Accounts             : {The.AccountManager.AccountsCount,15:n0}");
      System.Console.WriteLine($"Vaults               : {vaults.Count,15:n0}");
      System.Console.WriteLine($"Items                : {items.Count,15:n0}");
      System.Console.WriteLine($"Items loaded         : {items.Count(x => x.Data != null),15:n0}");
      // Items whose Data is not loaded count as zero through the ?? fallbacks, as do null URL
      // entries and null tags in the length sums.
      System.Console.WriteLine($"Items.Urls           : {items.Sum(x => (x.Data?.Urls.Count ?? 0)),15:n0}");
      System.Console.WriteLine($"Items.Urls.Length    : {items.Sum(x => ((x.Data?.Urls.Sum(y => y?.Url?.Length ?? 0)) ?? 0)),15:n0}");
      System.Console.WriteLine($"Items.Tags           : {items.Sum(x => (x.Data?.Tags.Length ?? 0)),15:n0}");
      System.Console.WriteLine($"Items.Tags.Length    : {items.Sum(x => ((x.Data?.Tags.Sum(y => y?.Length ?? 0)) ?? 0)),15:n0}");
      System.Console.WriteLine($"Items.AllText.Length : {items.Sum(x => (x.Data?.AllText?.Length ?? 0)),15:n0}");
    }

    public static void OpxLog()
    {
      // Works as a toggle. If either hook is missing, both are (re)installed. Only when both are
      // set does the command clear them, so a half-set state always counts as off.
      if (BrowserApi.RawMessageReceived == null || BrowserApi.RawMessageSent == null)
      {
        // Each raw message is printed under a 40-dash separator with its direction and the
        // connection name.
        BrowserApi.RawMessageReceived = (connection, raw) => System.Console.WriteLine($"{new string('-', 40)}\nFROM {connection.Name}\n{raw}\n");
        BrowserApi.RawMessageSent = (connection, raw) => System.Console.WriteLine($"{new string('-', 40)}\nTO {connection.Name}\n{raw}\n");

        System.Console.WriteLine("OPX logging activated.");
      }
      else
      {
        BrowserApi.RawMessageReceived = null;
        BrowserApi.RawMessageSent = null;

        System.Console.WriteLine("OPX logging deactivated.");
      }
    }

    public static void BrainLog()
    {
      // Toggle: installing the callback enables LuaLogger output; setting it to null silences it.
      if (Brain.DebugOutput == null)
      {
        Brain.DebugOutput = (message) => System.Console.WriteLine(message);

        System.Console.WriteLine("Brain logging activated.");
      }
      else
      {
        Brain.DebugOutput = null;

        System.Console.WriteLine("Brain logging deactivated.");
      }
    }

    public static void SgxStatusAuto()
    {
      // Null removes the override, so Sgx goes back to deciding its status by itself. The three
      // commands below force a fixed status.
      Sgx.StatusOverride = null;
    }

    public static void SgxStatusAvailable()
    {
      Sgx.StatusOverride = SgxStatus.Available;
    }

    public static void SgxStatusNotInstalled()
    {
      Sgx.StatusOverride = SgxStatus.NotInstalled;
    }

    public static void SgxStatusNotAvailable()
    {
      Sgx.StatusOverride = SgxStatus.NotAvailable;
    }

    /// <summary>
    /// async void: the console caller cannot await this, and it continues after the first await.
    /// </summary>
    public static async void CanSgx()
    {
      var canSgx = await Sgx.IsAvailableAsync();

      System.Console.WriteLine($"Can do SGX = {canSgx}");

      // Runs key derivation on fixed sample inputs (a password, a number and two base64-encoded
      // byte arrays) and prints the derived key as base64.
      var masterKey = await Sgx.DeriveMasterKeyAsync(
        "q", 
        7203,
        "Un9CuDUZYoJ2LYAUfR8+ig==".ToBytesFromBase64(),
        "b3BkYXRhMDFAAAAAAAAAAP7R0C6p5K/TSVkaYBh/9zPxMlSFUoxbV1fbxzSySQcog6Rvngdt/TiwZsTTbr/OoN81IPgdb9vYtiz81DM5eS6Wl9yq9UgqsQxkq3lVFmfsyb6Foz+N6NHmAZCXrEvojaIN/ZzdU2vqj1umkpdi/CclqZt0VJMqhhsda71W0cbO".ToBytesFromBase64());

      System.Console.WriteLine($"Derived MK = {masterKey.ToBase64()}");
    }

    public static void Font()
    {
      // The window is built inside the callback because WPF windows must be created on the UI
      // thread.
      The.AppHost.RunOnUIThread(() =>
                                {
                                  var window = new FontWindow();

                                  window.Show();
                                });
    }

    public static void Conflicts()
    {
      The.AppHost.RunOnUIThread(() =>
                                {
                                  var window = new ConflictTestWindow();

                                  window.Show();
                                });
    }

    public static void Language()
    {
      The.AppHost.RunOnUIThread(() =>
                                {
                                  // The list shows each locale's Title and uses its Code as the
                                  // selected value.
                                  var picker = new ListBox
                                  {
                                    DisplayMemberPath = nameof(CodeTitle.Title),
                                    SelectedValuePath = nameof(CodeTitle.Code),
                                    ItemsSource = The.Strings.AvailableLocales,
                                  };

                                  // The TwoWay binding to StringsManager.Locale means clicking an
                                  // entry changes The.Strings.Locale directly. Locale changes made
                                  // elsewhere move the selection too.
                                  picker.SetBinding(Selector.SelectedValueProperty, new Binding(nameof(StringsManager.Locale))
                                                                                    {
                                                                                      Source = The.Strings,
                                                                                      Mode = BindingMode.TwoWay,
                                                                                    });

                                  var window = new Window
                                  {
                                    Topmost = true,
                                    Title = "1Password Language Selector",
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    WindowStyle = WindowStyle.ToolWindow,
                                    Content = picker,
                                    FontSize = 20,
                                    SizeToContent = SizeToContent.WidthAndHeight,
                                  };

                                  window.Show();
                                });
    }

    public static void Crash()
    {
      // Throws on purpose so crash handling can be exercised. The message carries the current
      // time.
      throw new Exception($"User requested app crash at {DateTimeOffset.Now}");
    }

    public static void Expire()
    {
      foreach (var account in The.AccountManager.GetSortedAccountsSnapshot())
      {
        // Only team accounts with a session id are affected; other accounts and accounts without a
        // session are skipped.
        if (account.Data is TeamAccountData teamData && teamData.Session.SessionId != null)
        {
          Logger.LogInformation("Expiring session {sessionId} on A{accountId}", teamData.Session.SessionId, account.Id);

          // Swaps in a new random short id, so the stored session id no longer matches the one
          // used before.
          teamData.Session.SessionId = Uuid.CreateShort();
        }
      }
    }

    public static async void B()
    {
      var random = new Random();

      // random.Next(3) gives 0 to 2, so only the first three BannerStyle values can be chosen.
      var banner = new Banner
                   {
                     Content = "Here is your progress...",
                     Style   = (BannerStyle)random.Next(3),
                   };

      The.AppHost.RunOnUIThread(() =>
                                {
                                  The.BannerManager.Banners.Add(banner);
                                });

      // max ranges from 20 to 319.
      var max = 20 + random.Next(300);

      banner.MaxProgress = max;

      // The bound is inclusive, so there are max + 1 updates about 10 ms apart: max = 120 gives
      // 121 steps, at least about 1.2 seconds.
      for (int i = 0; i <= max; i++)
      {
        banner.Progress = i;

        await Task.Delay(10);
      }

      // The banner is removed once progress reaches MaxProgress, again through the UI thread
      // because the collection is changed there.
      The.AppHost.RunOnUIThread(() =>
                                {
                                  The.BannerManager.Banners.Remove(banner);
                                });
    }

    public static void Ban()
    {
      var r = new Random();

      var contents = new[]
      {
        "alpha",
        "beta",
        "gamma",
        "An update has been found",
        "Please save your data faster",
        "Get a job!",
        "Where is my water?",
        "Did you backup stuff?",
        "Encryption is cryptic!",
        "Wonderful",
        "Amazing",
        "Creepy",
        "Boring",
        "Planet of apes",
        "Monster truck",
        "Did you ever restart your computer?",
        "What else i can put here...",
        "Just get it done, alright?",
      };

      // Adds one banner per string, 18 in all. Each lambda captures its own content, because a C#
      // foreach variable is fresh for each pass.
      foreach (var content in contents)
      {
        The.AppHost.RunOnUIThread(() =>
                                  {
                                    The.BannerManager.Banners.Add(new Banner
                                                                  {
                                                                    Content = content,
                                                                    Style   = ((r.Next() % 3) switch
                                                                               {
                                                                                 1 => BannerStyle.Error,
                                                                                 2 => BannerStyle.Warning,
                                                                                 _ => BannerStyle.Information,
                                                                               }),
                                                                  });
                                  });
      }
    }

    public static void Naked()
    {
      try
      {
        // Runs the URL tool self-test and prints any exception instead of letting it reach the
        // console.
        UrlTools.Test();
      }
      catch (Exception ex)
      {
        System.Console.WriteLine(ex);
      }
    }

    public static void Cls()
    {
      // The program has no console of its own: the command clears the console window's lines.
      ((IConsoleContent)The.Console).Clear();
    }

    public static void About()
    {
      System.Console.WriteLine();

      System.Console.ForegroundColor = ConsoleColor.White;
      System.Console.BackgroundColor = ConsoleColor.Blue;

      System.Console.WriteLine(@"   __ _____                                    _   ");
      System.Console.WriteLine(@"  /_ |  __ \                                  | |  ");
      System.Console.WriteLine(@"   | | |__) |_ _ ___ _____      _____  _ __ __| |  ");
      System.Console.WriteLine(@"   | |  ___/ _` / __/ __\ \ /\ / / _ \| '__/ _` |  ");
      System.Console.WriteLine(@"   | | |  | (_| \__ \__ \\ V  V / (_) | | | (_| |  ");
      System.Console.WriteLine(@"   |_|_|   \__,_|___/___/ \_/\_/ \___/|_|  \__,_|  ");
      System.Console.WriteLine(@"                                                   ");

      // Restores the default colors so later console output is not printed white on blue.
      System.Console.ResetColor();

      System.Console.WriteLine();
    }

    public static void Lock()
    {
      // The string passed in gives the reason for the lock.
      The.AppHost.Lock("console command");
    }

    public static void Unlock()
    {
      System.Console.Write("Enter master password: ");
      // The password is read on the calling console thread, before the switch to the UI thread;
      // the login itself runs there.
      var masterPassword = System.Console.ReadLine();

      The.AppHost.RunOnUIThread(async () =>
                                {
                                  await The.AppLock.LoginAsync(masterPassword);
                                });
    }

    public static void Ha()
    {
      // The cast to the concrete HockeyClient gives access to the properties below. An
      // InvalidCastException is thrown if Current is some other implementation.
      var hc = (HockeyClient)HockeyClient.Current;

      System.Console.WriteLine("HockeyApp info");
      System.Console.WriteLine($"\tauid                  | {hc.Auid}");
      System.Console.WriteLine($"\tiuid                  | {hc.Iuid}");
      System.Console.WriteLine($"\tuuid                  | {hc.Uuid}");
      System.Console.WriteLine($"\tcontact information   | {hc.ContactInformation}");
      System.Console.WriteLine($"\tdevice                | {hc.Device}");
      System.Console.WriteLine($"\ttelemetry initialized | {hc.IsTelemetryInitialized}");
      System.Console.WriteLine($"\tuser id               | {hc.UserID}");
      System.Console.WriteLine($"\tversion               | {hc.VersionInfo}");
      System.Console.WriteLine($"\tApiBaseVersion2       | {hc.ApiBaseVersion2}");
    }

    public static void Gc()
    {
      // GetTotalMemory(false) reads the heap size without forcing a collection first.
      System.Console.WriteLine($"RAM before GC {GC.GetTotalMemory(false):n0} bytes (max gen {GC.MaxGeneration}, working set {Environment.WorkingSet:n0}).");

      // CompactOnce compacts the large object heap during the next blocking full collection, after
      // which the setting goes back to Default.
      GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
      // Forced, blocking, compacting collection of every generation, so the "after" figure shows
      // the memory that really survives.
      GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);

      // Passing true lets GetTotalMemory wait for pending collection and finalization before it
      // measures.
      System.Console.WriteLine($"RAM after  GC {GC.GetTotalMemory(true):n0} bytes (max gen {GC.MaxGeneration}, working set {Environment.WorkingSet:n0}).");
    }

    public static void MarkChanged()
    {
      // Runs on the UI thread because GetCurrentItemId reads the main window's selection. Nothing
      // happens when no item is selected or its row is not found.
      The.AppHost.RunOnUIThread(() =>
                                {
                                  var itemId = GetCurrentItemId();

                                  if (itemId != null)
                                  {
                                    using (var context = new Core.LocalDatabase.LocalContext())
                                    {
                                      var itemRow = context.Items.FirstOrDefault(x => x.Id == itemId.Value);

                                      if (itemRow != null)
                                      {
                                        // Raises the local edit count by one, so the item shows as
                                        // locally edited.
                                        itemRow.LocalEditCount++;

                                        context.SaveChanges();

                                        Logger.LogWarning("Item {itemId} marked as changed, local edit count is {localEditCount}", itemId, itemRow.LocalEditCount);

                                        // Called only after SaveChanges, so anything Reset reloads
                                        // sees the updated row.
                                        The.ItemManager.Reset();
                                      }
                                    }
                                  }
                                });
    }

    public static void MarkRefused()
    {
      The.AppHost.RunOnUIThread(() =>
                                {
                                  var itemId = GetCurrentItemId();

                                  if (itemId != null)
                                  {
                                    using (var context = new Core.LocalDatabase.LocalContext())
                                    {
                                      var itemRow = context.Items.FirstOrDefault(x => x.Id == itemId.Value);

                                      if (itemRow != null)
                                      {
                                        // Records the running app's build number as the rejected
                                        // build, together with a fixed reason text.
                                        itemRow.RejectedBuildVersion = App.Current.Version.Build;

                                        itemRow.RejectionReason = "testing with console command";

                                        context.SaveChanges();

                                        Logger.LogWarning("Item {itemId} marked as changed, rejected build version is {rejectedBuildVersion}, rejection reason is {RejectionReason}", itemId, itemRow.RejectedBuildVersion, itemRow.RejectionReason);

                                        // As in MarkChanged, the reset comes after the save.
                                        The.ItemManager.Reset();
                                      }
                                    }
                                  }
                                });
    }

    /// <summary>
    /// Returns the id of the item selected in the main window's item list, or null if there is no
    /// main window or no selection. Must be called on the UI thread.
    /// </summary>
    private static long? GetCurrentItemId()
    {
      var window = Application.Current.Windows.OfType<MaxiWindow>().FirstOrDefault();

      if (window != null)
      {
        // A MaxiWindow must be open and the workspace's Maxi screen must be a ScreenMaxi. A null
        // SelectedItem gives null through the ?. operator.
        if (App.Current.Workspace.Screen.Maxi is ScreenMaxi maxi)
        {
          return maxi.ItemList.SelectedItem?.ItemId;
        }
      }

      return null;
    }

    private static void PrintStatus(IAuthStatus status)
    {
      // A null status prints "no status"; otherwise the authorized and identified flags are
      // printed.
      if (status == null)
      {
        System.Console.WriteLine("no status");
      }
      else
      {
        System.Console.WriteLine($"authorized = {status.IsAuthorized}, identified = {status.IsIdentified}");
      }
    }
  }
}
