/*
 * Starts one WebSocketSharp server on the loopback address, trying a fixed list of ports in order
 * and keeping the first one that starts listening. Each attempt first stops and discards the
 * server from the previous attempt, so at most one server remains after Start. Clients reach the
 * service at path "/4", where every connection gets its own WebSocketBrowserBehavior, and the
 * library's log output is forwarded as trace entries.
 */
using System;
using Microsoft.Extensions.Logging;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace TalroNix.OnePassword.Browsers
{
   public sealed class WebSocketBrowserListener
   {
      private static class EventIds
      {
         public const int Unknown = 0000;
         public const int WebSocketListenerError = 0001;
         public const int ListenFailed = 0002;
         public const int ListenStarted = 0003;
         public const int WebSocketTrace = 0004;
         public const int CheckConnectionFailed = 0005;
         public const int FailedToCreateBehavior = 0006;
      }

      /// <summary>
      /// Tried from first to last. If none of them listens, Start returns without throwing, and the
      /// failures appear only in the log.
      /// </summary>
      private static readonly int[] Ports = {6263, 10196, 14826, 24866, 25012, 38156, 46365, 49806, 55735, 59488};

      private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<WebSocketBrowserListener>();

      private WebSocketServer WebSocketServer;

      public void Start()
      {
         foreach (var webSocketServerPort in Ports)
         {
            // Only a failed previous attempt reaches here, because a successful one breaks out of
            // the loop.
            if (WebSocketServer != null)
            {
               WebSocketServer.Stop();
               WebSocketServer = null;
            }

            try
            {
               WebSocketServer = new WebSocketServer($"ws://127.0.0.1:{webSocketServerPort}");
               WebSocketServer.Log.Output = (logData, msg) => Logger.LogTrace(EventIds.WebSocketTrace, "{message}", logData.Message);
               WebSocketServer.AddWebSocketService<WebSocketBrowserBehavior>("/4", () =>
               {
                  try
                  {
                     return new WebSocketBrowserBehavior();
                  }
                  catch (Exception ex)
                  {
                     Logger.LogCritical(EventIds.FailedToCreateBehavior, ex, "failed to create behavior.");
                     // Rethrows after logging, so the library also sees the failure to create a
                     // behavior.
                     throw;
                  }
               });

               WebSocketServer.Start();
               // Start can return without listening, for example when another program holds the
               // port, so the next port is tried.
               if (!WebSocketServer.IsListening)
               {
                  Logger.LogWarning(EventIds.ListenFailed, "failed to listen on port {port}.", webSocketServerPort);
                  continue;
               }

               Logger.LogInformation(EventIds.ListenStarted, "listening on port {port}.", webSocketServerPort);
            }
            catch (Exception ex)
            {
               Logger.LogError(EventIds.WebSocketListenerError, ex, "web socket listener error on port {port}", webSocketServerPort);
               continue;
            }

            // Reached only after a server is listening, which ends the search.
            break;
         }
      }
   }
}
