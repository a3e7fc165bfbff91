/*
 * Taskbar icon control: Start, StartKeys, Stop, and notices for connected or rejected browser
 * processes.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public interface ITaskbarNotificationIcon {
		void NotifyBrowserConnected(IProcessInformation processInformation);
		void NotifyRejectedConnection(int processId, bool showNotification);
		void Start();
		void StartKeys();
		void Stop();
	}
}
