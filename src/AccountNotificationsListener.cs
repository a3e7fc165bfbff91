using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Opens a websocket to the session server for one account and starts a sync when the server reports a change made elsewhere.
    /// </summary>
    internal sealed class AccountNotificationsListener
    {
        /// <summary>
        /// Fields are read from "session", "user" and "device"; only the session is used to decide
        /// on a sync.
        /// </summary>
        sealed class Notification
        {
            public string SessionId;
            public string UserUuid;
            public string DeviceUuid;

            public Notification(JObject json)
            {
                SessionId = json.GetString("session");
                UserUuid = json.GetString("user");
                DeviceUuid = json.GetString("device");
            }
        }

        readonly WorkspaceAccount Account;

        WebSocket NotifierSocket;
        public string NotifierUrl { get; set; }
        DateTimeOffset LastReconnectTime;
        bool NotifierStopped;
        CancellationTokenSource TokenSource;

        public AccountNotificationsListener(WorkspaceAccount account)
        {
            Account = account ?? throw new ArgumentNullException(nameof(account));
        }

        /// <summary>
        /// Any existing socket is closed first, so calling this again replaces the connection.
        /// </summary>
        public void Listen(OperationHistory operationHistory, bool flushOperationHistory = false)
        {
            NotifierSocket?.Close((ushort)1000, "reconnecting");
            // A missing or relative NotifierUrl skips the listener but still flushes the history
            // when asked.
            if (!Uri.TryCreate(NotifierUrl, UriKind.Absolute, out var uri))
            {
                operationHistory.Add("notifier", "skipped");
                if (flushOperationHistory)
                {
                    operationHistory.Flush(true);
                }
                return;
            }

            TokenSource?.Cancel();
            TokenSource = new CancellationTokenSource();
            var cancelToken = TokenSource.Token;
            System.Threading.Tasks.Task.Run(async () =>
            {
                NotifierStopped = false;
                // A socket that is still alive is kept, since another Listen may have connected
                // meanwhile.
                if (NotifierSocket?.IsAlive ?? false)
                {
                    if (flushOperationHistory)
                    {
                        operationHistory.Flush(true);
                    }
                    return;
                }
                WebSocket webSocket = null;
                // MaxValue marks the first attempt, so the first failure retries at once without
                // waiting.
                LastReconnectTime = DateTimeOffset.MaxValue;
                do
                {
                    webSocket = new WebSocket(uri.ToString());
                    webSocket.Log.Output += (data, filePath) =>
                    {
                        if (data.Level == LogLevel.Error || data.Level == LogLevel.Fatal)
                        {
                            The.Console.Warning("websocket log: " + data.Message);
                            return;
                        }
                    };
                    if (The.HttpClientFactory.ProxyConfig is ProxyConfig proxyConfig && !string.IsNullOrWhiteSpace(proxyConfig.Address))
                    {
                        operationHistory.Add("notifier", "connecting with proxy");
                        webSocket.SetProxy(proxyConfig.Address, proxyConfig.UserName, proxyConfig.Password);
                    }
                    // Only TLS 1.2 is allowed for the notifier connection.
                    webSocket.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                    webSocket.Connect();
                    if (webSocket.ReadyState == WebSocketState.Open)
                    {
                        Account.WorkspaceData.NotifierConnects.Increment(1);
                        // Handlers are attached only to an opened socket, and each handler ignores
                        // events from any socket that is no longer NotifierSocket.
                        webSocket.OnError += NotifierSocket_OnError;
                        webSocket.OnMessage += NotifierSocket_OnMessage;
                        webSocket.OnClose += NotifierSocket_OnClose;
                        NotifierSocket = webSocket;
                        operationHistory.Add("notifier", "connected");
                        break;
                    }
                    else
                    {
                        // A failure within a minute of the previous attempt waits 60 seconds
                        // before retrying, to avoid rapid reconnects.
                        if (LastReconnectTime != DateTimeOffset.MaxValue && DateTimeOffset.Now - LastReconnectTime < TimeSpan.FromMinutes(1.0d) && !NotifierStopped)
                        {
                            operationHistory.Add("account id", Account.AccountId);
                            operationHistory.Add("notifier", "connect failed, trying again in 60 seconds");
                            await Task.Delay(TimeSpan.FromSeconds(60));
                        }
                    }
                    LastReconnectTime = DateTimeOffset.Now;
                } while (webSocket?.ReadyState != WebSocketState.Open && !NotifierStopped && !cancelToken.IsCancellationRequested);
                if (flushOperationHistory)
                {
                    operationHistory.Flush(true);
                }
            }, cancelToken);
        }

        public void StopNotifier()
        {
            // Setting the flag before closing keeps OnClose and the connect loop from
            // reconnecting.
            NotifierStopped = true;
            TokenSource?.Cancel();
            if (NotifierSocket?.IsAlive ?? false)
            {
                NotifierSocket?.Close((ushort)1000, "close requested");
            }
            NotifierSocket = null;
        }

        public void RestartNotifier()
        {
            StopNotifier();
            var operationHistory = new OperationHistory($"restarting notifier for account {Account.AccountId}");
            Listen(operationHistory, true);
        }

        public void Dispose()
        {
            if (NotifierSocket is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        void NotifierSocket_OnError(object sender, ErrorEventArgs e)
        {
            if (sender is WebSocket notifierSocket && notifierSocket == NotifierSocket)
            {
                Account.WorkspaceData.NotifierFailures.Increment(1);
                var operationHistory = new OperationHistory("notifier error");
                operationHistory.Add("account id", Account.AccountId);
                operationHistory.Add("error", e.Exception?.ToString());
                operationHistory.Flush(true);
            }
        }

        async void NotifierSocket_OnClose(object sender, CloseEventArgs e)
        {
            if (sender is WebSocket notifierSocket && notifierSocket == NotifierSocket)
            {
                // Only an unclean close with the network available triggers a reconnect, after a
                // one-minute delay; a clean close just clears the socket.
                if (!e.WasClean)
                {
                    App.Current.Workspace.NotifierFailures.Increment(1);
                }
                if (!e.WasClean && App.Current?.IsNetworkAvailable == true)
                {
                    // In case the session server is temporarily unavailable, reconnect.
                    if (!NotifierStopped)
                    {
                        var operationHistory = new OperationHistory("reconnecting notifier");
                        operationHistory.Add("account id", Account.AccountId);
                        operationHistory.Add("reason", e.Reason);
                        // Cleared before the delay so later events from the closed socket are
                        // ignored.
                        NotifierSocket = null;
                        var stopToken = TokenSource?.Token ?? CancellationToken.None;
                        // If we start a notifier too many times within a short period of time, the session server will disallow us.
                        await Task.Delay(TimeSpan.FromMinutes(1));
                        if (!NotifierStopped && !stopToken.IsCancellationRequested)
                        {
                            Listen(operationHistory, true);
                        }
                    }
                }
                else
                {
                    var operationHistory = new OperationHistory("closing notifier");
                    operationHistory.Add("account id", Account.AccountId);
                    operationHistory.Add("reason", e.Reason);
                    operationHistory.Flush(true);
                    NotifierSocket = null;
                }
            }
        }

        void NotifierSocket_OnMessage(object sender, MessageEventArgs e)
        {
            if (sender is WebSocket notifierSocket && notifierSocket == NotifierSocket)
            {
                Account.WorkspaceData.NotifierMessages.Increment(1);
                // An unparsable message yields a null JObject; Notification's constructor then
                // depends on GetString's handling of null.
                AnalyzeNotification(new Notification(Json.TryParse(e.Data)));
            }
        }

        void AnalyzeNotification(Notification notification)
        {
            The.AppHost.RunOnUIThread(() =>
            {
                // names of objects in json:
                // 
                // "session" - Contains the session ID for which the update is to be performed. Can be used to determine whether this push is initiated in response to your client’s update on the session server, an initiation from a separate 1Password client, or an update issued by the server itself.
                // "user" - Contains the relevant user’s UUID. Use to help in your decision about whether to perform a sync update in response to this notification.
                // "device" - Contains the UUID for the device from which the update originated. Can be used to determine whether this push is initiated in response to your client’s update on the session server or an initiation from a separate 1Password client.
                if (Account.Session.SessionId != notification.SessionId)
                {
                    The.Console.Info($"A{Account.AccountId} is changed at server.");
                    Account.StartSync();
                }
            });
        }
    }
}
