/*
 * Checks a HockeyApp version feed for a build newer than the running one, records it, and either
 * installs it automatically while the app is locked or posts a banner and raises UpdateAvailable.
 * CheckForUpdatesAsync gets the newest entry from GetLastVersionAsync, compares parsed versions
 * and sets NewVersion. UpdateAsync later downloads that version, launches its installer and shuts
 * the app down. StartAutoUpdateChecks runs a background loop that repeats the check at the
 * configured interval. SignalBetaStatusChanged cuts the current wait short through the shared
 * TaskCompletionSource. Locking the app also calls AutoUpdateAsync, so a pending version installs
 * when the lock occurs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.HockeyApp;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Windows;

namespace TalroNix.OnePassword
{
	sealed class AppUpdater : INotifyPropertyChanged
	{
		/// <summary>
		/// Guard that makes an overlapping call to CheckForUpdatesAsync return null instead of
		/// running a second check; it is cleared in the finally block.
		/// </summary>
		bool CheckForUpdateAsyncIsRunning;
		AppVersion _NewVersion;
		/// <summary>
		/// Time of the last check attempt, stamped even when the check failed or found nothing;
		/// null means never checked or reset.
		/// </summary>
		DateTimeOffset? LastUpdateCheck;
		int UpdateAvailableBannerId;
		/// <summary>
		/// Shared by the background loop and SignalBetaStatusChanged; completing it ends the loop's
		/// current wait early.
		/// </summary>
		TaskCompletionSource<bool> StopDelayTaskCompletionSource;

		public bool IsCheckedRecently
		{
			get
			{
				if (this.LastUpdateCheck == null)
					return false;

				var delayBeforeCheck = The.Settings.DelayBeforeFirstCheckForUpdates;
				// A null delay counts any past check as recent; with a 10-minute delay, a check 4
				// minutes ago is recent and one 12 minutes ago is not.
				return (delayBeforeCheck == null || (DateTimeOffset.Now - this.LastUpdateCheck.Value) < delayBeforeCheck.Value);
			}
		}

		public AppVersion NewVersion
		{
			get
			{
				return this._NewVersion;
			}
			private set
			{
				// PropertyChanged is raised only when the reference differs, so setting null twice
				// notifies once.
				if (this._NewVersion != value)
				{
					this._NewVersion = value;
					this.OnPropertyChanged(_NewVersionChangedEventArgs);
				}
			}
		}

		public event Action UpdateAvailable;
		public event PropertyChangedEventHandler PropertyChanged;

		public AppUpdater()
		{
			// A lock can start an automatic install of a version already found.
			The.AppLock.Locked += AppLock_Locked;
		}

		public async Task<AppVersion> CheckForUpdatesAsync()
		{
			// Without a network, or while a check is running, it returns null and leaves
			// LastUpdateCheck untouched.
			if ((App.Current?.IsNetworkAvailable ?? false) && !this.CheckForUpdateAsyncIsRunning)
			{
				this.CheckForUpdateAsyncIsRunning = true;
				try
				{
					Version localVersion;
					// If the local version string doesn't parse, nothing is compared and null is
					// returned, though LastUpdateCheck is still stamped.
					if (Version.TryParse(((HockeyClient)HockeyClient.Current).VersionInfo, out localVersion))
					{
						AppVersion lastVersion = await GetLastVersionAsync();
						if (lastVersion == null)
						{
							The.Console.Error("failed to get last available version.");
							return null;
						}
						The.Console.Info($"last version reported: title={lastVersion.Title}, version={lastVersion.Version}");

						Version remoteVersion;
						if (Version.TryParse(lastVersion.Version, out remoteVersion))
						{
							// Version compares component by component, so 1.10.0 beats 1.9.5;
							// equal or older remote versions fall through to return null.
							if (remoteVersion > localVersion)
							{
								The.Console.Warning("suggesting an update.");
								this.NewVersion = lastVersion;
								// The UI work is only queued, so lastVersion is returned without
								// waiting for the auto-update or banner.
								The.AppHost.RunOnUIThread(async () =>
								{
									// If the About tab is showing, or the locked app starts an
									// auto-update, no banner is posted and UpdateAvailable is not
									// raised.
									if (!IsUpdatePageVisible() && !await this.AutoUpdateAsync())
									{
										// The id from the previous post is passed in, and the
										// returned id is kept for the next post.
										this.UpdateAvailableBannerId = The.Banners.Post("An update is available, click here to learn more.", BannerStyle.Information, this.UpdateAvailableBannerId, async () =>
										{
											The.AppHost.ShowSettings(SettingsTabs.Update);
											await Task.Yield();
										});
										this.UpdateAvailable?.Invoke();
									}
								});
								return lastVersion;
							}
						}
					}
				}
				finally
				{
					this.LastUpdateCheck = DateTimeOffset.Now;
					this.CheckForUpdateAsyncIsRunning = false;
				}
			}
			return null;
		}

		static bool IsUpdatePageVisible()
		{
			// True if any MaxiWindow's flyout shows a SettingsView with its About tab selected.
			return Application.Current.Windows.OfType<MaxiWindow>().Any(x => (x.FlyoutContentPresenter.Content as SettingsView)?.AboutTabItem.IsSelected ?? false);
		}

		public void StartAutoUpdateChecks(OperationHistory operationHistory)
		{
			// When disabled, only the history entry is recorded and no loop starts.
			if (!The.Settings.IsAutoCheckingForUpdates)
				operationHistory.Add("auto-checking for updates", "disabled");
			else
			{
				operationHistory.Add("auto-checking for updates", $"delay before first check: {The.Settings.DelayBeforeFirstCheckForUpdates}, time between checks: {((The.Settings.IsBetaEnabled)? The.Settings.TimeBetweenCheckForBetaUpdates : The.Settings.TimeBetweenCheckForUpdates)}");
				Task.Run(async () =>
				{
					var delayBeforeFirstCheck = The.Settings.DelayBeforeFirstCheckForUpdates;
					if (delayBeforeFirstCheck != null)
						await Task.Delay(delayBeforeFirstCheck.Value);

					// The interval is read again on each pass, so toggling beta switches
					// intervals, and a null interval ends the loop.
					while (true)
					{
						await this.CheckForUpdatesAsync();

						// signal the foregone delay for a beta-status-change caller
						StopDelayTaskCompletionSource?.TrySetResult(true);

						// delay before the next check, stop when no delay is configured
						var delayMs = The.Settings.IsBetaEnabled? The.Settings.TimeBetweenCheckForBetaUpdates : The.Settings.TimeBetweenCheckForUpdates;
						if (delayMs != null)
						{
							// A new source is made for each wait; which task wins is ignored,
							// since either way the next check follows.
							StopDelayTaskCompletionSource = new TaskCompletionSource<bool>();
							var finishedTask = await Task.WhenAny(Task.Delay(delayMs.Value), StopDelayTaskCompletionSource.Task);
						}
						else
							break;
					}
				});
			}
		}

		public void SignalBetaStatusChanged()
		{
			// interrupt the check-delay
			StopDelayTaskCompletionSource?.TrySetResult(true);
			// Clearing the field makes a second signal do nothing until the loop creates a new
			// source.
			StopDelayTaskCompletionSource = null;
		}

		public void ResetLastCheckStatus()
		{
			this.NewVersion = null;
			// With no check time, IsCheckedRecently stays false until the next check.
			this.LastUpdateCheck = null;
		}

		public async Task UpdateAsync(bool verySilent, Func<int, bool> onProgress, Func<bool> isCancelled, Action onDownloadCompleted)
		{
			// Copied once so the whole download works on one version; null means there is nothing
			// to install.
			var newVersion = this.NewVersion;
			if (newVersion == null)
				return;
			string msiFilename = null;

			// The callback passed to DownloadMsi runs after the download: it notifies the UI,
			// validates the file, launches the installer and shuts the app down.
			msiFilename = await Task.Run(() => The.HockeyClientHelper.DownloadMsi(newVersion, progressInfo => onProgress(progressInfo.ProgressPercentage), () =>
			{
				// Queued before the cancel check, so onDownloadCompleted runs even when the
				// install is cancelled.
				Application.Current.Dispatcher.BeginInvoke(onDownloadCompleted);

				if (isCancelled())
					return;

				try
				{
					// An empty, missing or unreadable file stops the install with a warning, and
					// the app keeps running.
					if (new FileInfo(msiFilename).Length == 0)
					{
						The.Console.Warning("there is empty file after download");
						return;
					}
				}
				catch (FileNotFoundException)
				{
					The.Console.Warning("there is no file after download");
					return;
				}
				catch (IOException ex)
				{
					The.Console.Warning($"can not access downloaded file\n{ex}");
					return;
				}

				bool isExe;
				// A file starting with the bytes "MZ" is a Windows executable: it is renamed to
				// .exe and run as a setup program; anything else is opened through the shell as an
				// MSI package.
				using (var stream = new FileStream(msiFilename, FileMode.Open, FileAccess.Read))
					isExe = stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';

				if (isExe)
				{
					string exeFilename = Path.ChangeExtension(msiFilename, ".exe");
					File.Move(msiFilename, exeFilename);
					msiFilename = exeFilename;
				}

				try
				{
					if (isExe)
					{
						string logsFolder = Path.Combine(ConsoleThread.LogsFolder, "setup");
						var now = DateTime.Now;
						// The name holds the target build plus day-month-year and the hhmmss of
						// the 12-hour clock.
						string logFilename = $"update_{"496"}_to_{newVersion.BuildString}_on_{now.ToString("ddMMyy")}_{now.ToString("hhmmss")}.log";
						Directory.CreateDirectory(logsFolder);
						// The installer is asked to close running applications and to write its
						// log into the setup folder.
						Process.Start(new ProcessStartInfo()
						{
							FileName = msiFilename,
							Arguments = (verySilent ? "/verysilent" : "/silent") + $" /closeapplications /log=\"{Path.Combine(logsFolder, logFilename)}\"",
							UseShellExecute = false,
							LoadUserProfile = true,
							ErrorDialog = true
						});
					}
					else
						Process.Start(new ProcessStartInfo() { FileName = msiFilename, Arguments = "/passive", UseShellExecute = true });
				}
				catch (Exception ex) when (ex is Win32Exception || ex is FileNotFoundException)
				{
					// A launch failure is logged and the app stays open.
					The.Console.Error($"error launching a downloaded update\n{ex}");
					return;
				}

				// Shutdown is queued only after an installer process has started.
				Application.Current.Dispatcher.BeginInvoke(new Action(() => App.Current.Shutdown()));
			}));
			// Cleared once the download call returns, whether or not an installer ran.
			this.NewVersion = null;
		}

		async Task<AppVersion> GetLastVersionAsync()
		{
			var ha = (HockeyClient)HockeyClient.Current;
			using (var httpClient = The.HttpClientFactory.Create())
			{
				string url = $"{ha.ApiBaseVersion2}apps/{ha.AppIdentifier}.json";

				// Beta builds are requested only when beta is visible and enabled and the stored
				// config has an email; a failed identification falls back to the plain feed.
				if (The.Settings.IsBetaVisible && The.Settings.IsBetaEnabled)
				{
					var hockeyAppConfig = HockeyAppConfig.CreateFromEncryptedBytes(The.UserSecrets.EncryptedHockeyAppConfig);
					if (!string.IsNullOrEmpty(hockeyAppConfig?.Email))
					{
						try
						{
							var iuid = await The.HockeyClientHelper.IdentifyUserAsync(hockeyAppConfig.Email, "HOCKEYAPP_APP_SECRET_PLACEHOLDER");
							if (!string.IsNullOrEmpty(iuid))
								url = $"{url}?iuid={iuid}";
						}
						catch (Exception ex)
						{
							The.Console.Warning($"Failed to identify HA user.\n{ex}");
						}
					}
				}

				JArray versions;
				using (var request = new HttpRequestMessage(HttpMethod.Get, url))
					versions = await request.JArrayAsync(httpClient);

				// The first array element is taken as the newest version; an empty or missing
				// array yields null.
				var lastVersion = versions?.FirstOrDefault() as JObject;
				if (lastVersion == null)
				{
					The.Console.Info("no newer versions found.");
					return null;
				}

				// Missing numeric fields default to 0, except Timestamp, which stays null.
				var appSize = Json.GetLong(lastVersion, "appsize") ?? 0;
				return new AppVersion() { Id = (int)(Json.GetLong(lastVersion, "id") ?? 0), AppId = Json.GetString(lastVersion, "app_id", null), Notes = Json.GetString(lastVersion, "notes", null), Appsize = appSize, AppSizeReadable = appSize.ToReadableByteString(), Version = Json.GetString(lastVersion, "version", null), Title = Json.GetString(lastVersion, "title", null), Timestamp = Json.GetLong(lastVersion, "timestamp") };
			}
		}

		void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			this.PropertyChanged?.Invoke(this, e);
		}

		/// <summary>
		/// The returned flag is ignored; only the install it may start matters here.
		/// </summary>
		async void AppLock_Locked()
		{
			await this.AutoUpdateAsync();
		}

		async Task<bool> AutoUpdateAsync()
		{
			// Installs only when a newer version is pending, the app is locked and
			// AutoUpdateLockedApp is on; otherwise returns false so the caller posts the banner
			// instead.
			if (this.NewVersion != null && The.AppLock.IsLocked && The.Settings.AutoUpdateLockedApp)
			{
				The.Console.Info("AutoUpdateLockedApp is enabled, downloading an update.");
				int bannerId = 0;
				// Progress and install messages share one banner by passing back the id returned
				// from each post.
				Action<int> postProgress = progress =>
				{
					bannerId = The.Banners.Post($"Downloading an update ({progress}%)", BannerStyle.Warning, bannerId);
				};
				postProgress(0);
				Func<int, bool> onProgress = progress =>
				{
					postProgress(progress);
					// The flag returned to the downloader is always false here.
					return false;
				};
				Action onDownloadCompleted = () =>
				{
					bannerId = The.Banners.Post("Installing an update...", BannerStyle.Warning, bannerId);
				};

				// Runs very silent, with a cancel check that never cancels.
				await this.UpdateAsync(true, onProgress, () => false, onDownloadCompleted);
				return true;
			}
			return false;
		}

		/// <summary>
		/// A single args instance is reused for every NewVersion notification.
		/// </summary>
		private static readonly PropertyChangedEventArgs _NewVersionChangedEventArgs = new PropertyChangedEventArgs("NewVersion");
	}
}
