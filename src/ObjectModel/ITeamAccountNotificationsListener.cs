/*
 * Disposable listener for an account's notifications at a settable notifier URL.
 */
using System;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel {
	public interface ITeamAccountNotificationsListener: IDisposable {
		string NotifierUrl { get; set; }
		Task ListenAsync( long accountId );
	}
}
