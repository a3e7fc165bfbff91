/*
 * Adapts a WebSocket session to IBrowserConnection through two delegates supplied by its creator.
 * Send passes text to the send delegate, and Close invokes the close delegate. Incoming text
 * arrives through OnMessage, which raises Received. OnError and OnClose only log, through a logger
 * named after the connection. The static RefusedConnections collection is shared with the
 * named-pipe listener for listing refused browser processes.
 */
using System;
using System.Collections.ObjectModel;
using TalroNix.OnePassword.ObjectModel;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.Browsers
{
   internal sealed class WebSocketBrowserConnection : IBrowserConnection
   {
      private static class EventIds
      {
         public const int Unknown = 0000;
         public const int Closing = 0001;
         public const int WebSocketError = 0002;
      }

      private readonly ILogger Logger;
      private readonly Action<string> SendString;
      private readonly Action CloseAction;

      /// <summary>
      /// One process-wide collection. Both listeners add to it only from work dispatched to the UI
      /// thread, and they skip duplicates by process id or by file name and publisher.
      /// </summary>
      public static ObservableCollection<ProcessInformation> RefusedConnections { get; } = new ObservableCollection<ProcessInformation>();

      public string Name { get; }
      public ProcessInformation ProcessInformation { get; }

      public event Action<string> Received;

      public WebSocketBrowserConnection(string name, Action<string> sendString, Action close, ProcessInformation processInformation)
      {
         Name = name ?? throw new ArgumentNullException(nameof(name));
         // The category name includes the connection name, so each connection's log lines can be
         // told apart.
         Logger = The.LoggerFactory.CreateLogger($"{nameof(WebSocketBrowserConnection)} {name}");

         SendString = sendString ?? throw new ArgumentNullException(nameof(sendString));
         CloseAction = close ?? throw new ArgumentNullException(nameof(close));

         ProcessInformation = processInformation ?? throw new ArgumentNullException(nameof(processInformation));
      }

      public void Send(string message)
      {
         // A null message is rejected here, before it reaches the socket delegate.
         if (message == null) throw new ArgumentNullException(nameof(message));

         SendString(message);
      }

      public void OnError(Exception ex)
      {
         Logger.LogError(EventIds.WebSocketError, ex, "web socket error");
      }

      public void OnClose(int code, string reason)
      {
         Logger.LogInformation(EventIds.Closing, "Closing with code {code}, reason [{reason}].", code, reason);
      }

      public void OnMessage(string message)
      {
         // With no subscriber attached, the message is silently dropped.
         Received?.Invoke(message);
      }

      public void Close()
      {
         CloseAction();
      }
   }
}
