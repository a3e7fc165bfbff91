/*
 * Watches a notifier WebSocket for one account and queues a sync when the server reports a vault
 * change made by a different session. ListenAsync records the account id, closes any earlier
 * socket, and opens a new TLS 1.2 socket when NotifierUrl is an absolute URI. Incoming messages
 * pass through AnalyzeNotification, and the close handler clears the socket field so Dispose has
 * nothing left to dispose. NotifierUrl must be set before ListenAsync is called.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using WebSocketSharp;

namespace TalroNix.OnePassword.ObjectModel
{
	public sealed class TeamAccountNotificationsListener : ITeamAccountNotificationsListener, IDisposable
	{
		private readonly ILogger Logger;
		private long AccountId;
		private WebSocket NotifierSocket;

		public string NotifierUrl { get; set; }

		public TeamAccountNotificationsListener(ILogger logger)
		{
			Logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		public async Task ListenAsync(long accountId)
		{
			// Zero is rejected as an account id, so AnalyzeNotification never looks up account
			// zero.
			if (accountId == 0L)
			{
				throw new ArgumentException(nameof(accountId));
			}

			AccountId = accountId;

			// The earlier connection is closed first so it does not keep delivering notifications
			// next to the new one.
			if (NotifierSocket != null)
			{
				NotifierSocket.Close(CloseStatusCode.Normal, "reconnecting");
			}

			// A null, empty or relative NotifierUrl leaves the listener with no socket at all, and
			// any previous socket has already been closed above.
			if (!Uri.TryCreate(NotifierUrl, UriKind.Absolute, out Uri url))
			{
				Logger.LogWarning("A{accountId} is skipping notifier.", AccountId);
				return;
			}

			NotifierSocket = new WebSocket(url.ToString());
			NotifierSocket.OnError += NotifierSocket_OnError;
			NotifierSocket.OnMessage += NotifierSocket_OnMessage;
			NotifierSocket.OnClose += NotifierSocket_OnClose;
			NotifierSocket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
			NotifierSocket.ConnectAsync();

			Logger.LogInformation("A{accountId} connected to notifier.", AccountId);
		}

		public void Dispose()
		{
			((IDisposable)NotifierSocket)?.Dispose();
		}

		private void NotifierSocket_OnError(object sender, ErrorEventArgs e)
		{
			Logger.LogError(e.Exception, "Notifier socket error.");
		}

		private void NotifierSocket_OnClose(object sender, CloseEventArgs e)
		{
			if (!e.WasClean) Logger.LogError("Notifier closed due to {reason}.", e.Reason);
			NotifierSocket = null;
		}

		private void NotifierSocket_OnMessage(object sender, MessageEventArgs e)
		{
			AnalyzeNotification(e.Data);
		}

		private void AnalyzeNotification(string json)
		{
			Notification notification = new Notification(Json.TryParse(json));

			// A sync is skipped only when the account holds team data whose session id equals the
			// notification's session UUID. Other account data always triggers a sync when the
			// vault changed.
			if (notification.IsVaultChanged
				&& !(The.AccountManager[AccountId].Data is TeamAccountData teamData
					&& teamData.Session.SessionId == notification.SessionUuid))
			{
				// WebSocketSharp raises message events off the UI thread, so the account lookup
				// and queued sync run on the UI thread.
				The.AppHost.RunOnUIThread(() =>
				{
					Logger.LogInformation("A{accountId} is changed at server.", AccountId);
					The.AccountManager[AccountId].QueueSync(null);
				});
			}
		}
	}
}
