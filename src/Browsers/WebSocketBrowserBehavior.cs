/*
 * A per-socket WebSocketSharp behavior that screens each incoming socket through Approve when it
 * opens, then forwards its messages, close and errors to the resulting WebSocketBrowserConnection.
 * Approve refuses non-local peers. It then asks WebSocketClientsWhitelist to find the local
 * process owning the client's TCP port and check its signer and origin. A refused process that can
 * be identified is notified and recorded once in RefusedConnections. Approved connections are
 * added to the browser manager on open and removed on close. Connection stays null for refused
 * sockets, so later messages from them are dropped and their errors are logged here.
 */
using System;
using System.Linq;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.WinApi;
using Microsoft.Extensions.Logging;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace TalroNix.OnePassword.Browsers
{
   internal sealed class WebSocketBrowserBehavior : WebSocketBehavior
   {
      private static class EventIds
      {
         public const int Unknown = 0000;
         public const int WebSocketError = 0001;
         public const int RefusingNonLocalConnection = 0002;
         public const int ApprovingConnection = 0003;
      }

      private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<WebSocketBrowserBehavior>();

      private WebSocketBrowserConnection Connection;

      protected override void OnError(ErrorEventArgs e)
      {
         // Errors after approval go to the connection's own logger; before approval or after
         // refusal, they go to this class's logger.
         if (Connection != null)
         {
            Connection.OnError(e.Exception);
         }
         else
         {
            Logger.LogError(EventIds.WebSocketError, e.Exception, "web socket error");
         }
         base.OnError(e);
      }

      protected override void OnOpen()
      {
         base.OnOpen();

         // The send and close delegates tie the connection to this socket. The connection's own
         // close uses status Undefined, while a refusal below uses PolicyViolation.
         Connection = Approve(Context.IsLocal, Context.Host, Context.UserEndPoint.Port, Context.Origin, message => Send(message), () => Context.WebSocket.CloseAsync(CloseStatusCode.Undefined));
         if (Connection == null)
         {
            Context.WebSocket.CloseAsync(CloseStatusCode.PolicyViolation);
            return;
         }

         // Unlike the pipe path, no start-up object exists here, so the session gets null.
         var browserSession = new BrowserSession(Connection, null);
         The.BrowserManager.Add(browserSession);
      }

      protected override void OnClose(CloseEventArgs e)
      {
         base.OnClose(e);

         if (Connection != null)
         {
            Connection.OnClose(e.Code, e.Reason);
            The.BrowserManager.Remove(Connection);
            // Clearing the field makes a second close event a no-op.
            Connection = null;
         }
      }

      protected override void OnMessage(MessageEventArgs e)
      {
         // Messages on a refused or already-closed socket are dropped.
         if (Connection != null) Connection.OnMessage(e.Data);
      }

      /// <summary>
      /// Returns null on refusal, and the caller then closes the socket. The delegate arguments are
      /// checked even for requests that will be refused.
      /// </summary>
      public WebSocketBrowserConnection Approve(bool isLocal,
                                                string host,
                                                int port,
                                                string origin,
                                                Action<string> send,
                                                Action close)
      {
         if (send == null) throw new ArgumentNullException(nameof(send));
         if (close == null) throw new ArgumentNullException(nameof(close));

         if (!isLocal)
         {
            Logger.LogWarning(EventIds.RefusingNonLocalConnection, "Refusing helper non-local connection from {host}.", host);
            return null;
         }

         // port is the remote end's port, and the whitelist uses it to find which local process
         // owns that socket.
         if (!WebSocketClientsWhitelist.IsAllowedToConnectFromLocalPort(port, origin, out var browserProcess, out var browserProcessFileName, out var browserPublisher, out var showNotification))
         {
            // browserProcess is null when no owning process could be found, and then nothing is
            // notified or recorded.
            if (browserProcess != null)
            {
               The.TaskbarNotificationIcon.NotifyRejectedConnection(browserProcess.Id, showNotification);
               The.AppHost.RunOnUIThread(() =>
               {
                  if (!WebSocketBrowserConnection.RefusedConnections.Any(x => x.ProcessId == browserProcess.Id ||
                                                                              (x.FileName == browserProcessFileName && x.Publisher == browserPublisher)))
                  {
                     WebSocketBrowserConnection.RefusedConnections.Add(new ProcessInformation(browserProcess, browserProcessFileName, browserPublisher ?? "unidentified publisher"));
                  }
               });
            }

            return null;
         }

         // For a process named "x" with id 1234 on port 50000, the name is "x:1234:50000".
         var name = $"{browserProcess.ProcessName}:{browserProcess.Id}:{port}";
         Logger.LogInformation(EventIds.ApprovingConnection, "Approving connection {connectionName} (port {port}) from \"{file}\" (process {pid}) published by \"{publisher}\".", name, port, browserProcessFileName, browserProcess.Id, browserPublisher);

         var processInformation = new ProcessInformation(browserProcess, browserProcessFileName, browserPublisher);
         The.TaskbarNotificationIcon.NotifyBrowserConnected(processInformation);

         var connection = new WebSocketBrowserConnection(name, send, close, processInformation);
         return connection;
      }
   }
}
