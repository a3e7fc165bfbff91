/*
 * Update checking: a version record with notes, optional timestamp, title and version string, and
 * an updater that checks asynchronously, exposes a found version, raises UpdateAvailable and
 * starts automatic checks.
 */
using System;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.Framework {
	public interface IAppUpdaterVersion {
		string Notes { get; set; }
		long? Timestamp { get; }
		string Title { get; }
		string Version { get; }
	}
	public interface IAppUpdater {
		bool IsCheckedRecently { get; }
		IAppUpdaterVersion NewVersion { get; }
		event Action UpdateAvailable;
		Task<IAppUpdaterVersion> CheckForUpdatesAsync();
		void ResetLastCheckStatus();
		void StartAutoUpdateChecks();
	}
}
