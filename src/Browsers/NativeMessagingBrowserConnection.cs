/*
 * Wraps a connected named-pipe server stream as a browser connection that exchanges UTF-8
 * messages, each preceded by a 4-byte length in the machine's byte order. Send writes one framed
 * message. Receive reads one framed message and raises Received with it, so a caller loops on
 * Receive while IsAlive is true. IsAlive starts true and only ever changes to false, once the pipe
 * is no longer connected or a negative length arrives.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword.Browsers
{
   internal sealed class NativeMessagingBrowserConnection : IBrowserConnection
   {
      public bool IsAlive { get; private set; } = true;

      private readonly NamedPipeServerStream Pipe;

      public string Name { get; }
      public IProcessInformation ProcessInformation { get; }

      public event Action<string> Received;

      public NativeMessagingBrowserConnection(string name, NamedPipeServerStream pipe, ProcessInformation processInformation)
      {
         Name = name ?? throw new ArgumentNullException(nameof(name));
         Pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
         ProcessInformation = processInformation ?? throw new ArgumentNullException(nameof(processInformation));
      }

      public void Send(string message)
      {
         if (message == null) throw new ArgumentNullException(nameof(message));
         if (!CanUsePipe()) return;

         // The prefix counts UTF-8 bytes, not characters: the single character "é" encodes to 2
         // bytes, so its prefix is 2.
         var buffer = Encoding.UTF8.GetBytes(message);
         var lengthBuffer = BitConverter.GetBytes(buffer.Length);

         // The prefix and the body go out as two writes followed by one Flush, so the reader
         // always sees the length before the body.
         Pipe.Write(lengthBuffer, 0, lengthBuffer.Length);
         Pipe.Write(buffer, 0, buffer.Length);
         Pipe.Flush();
      }

      public void Receive()
      {
         if (!CanUsePipe()) return;

         var lengthBuffer = new byte[4];
         var count = Pipe.Read(lengthBuffer, 0, lengthBuffer.Length);
         // A short read of the prefix ends this call without marking the connection dead, so the
         // caller's loop simply calls Receive again.
         if (count != lengthBuffer.Length) return;

         var bufferLength = BitConverter.ToInt32(lengthBuffer, 0);
         if (bufferLength < 0)
         {
            IsAlive = false;
            return;
         }

         using (var message = new MemoryStream())
         {
            // The chunk is capped at 64 KiB, so a 100,000-byte message needs at least two reads
            // (65,536 bytes, then 34,464). A zero length gives an empty chunk, the loop is
            // skipped, and an empty string is raised.
            var chunk = new byte[Math.Min(bufferLength, 64 * 1024)];
            var remaining = bufferLength;
            while (remaining > 0)
            {
               count = Pipe.Read(chunk, 0, Math.Min(chunk.Length, remaining));
               // If the stream ends partway through a message, the partial data is discarded and
               // Received is not raised.
               if (count <= 0) return;

               message.Write(chunk, 0, count);
               remaining -= count;
            }

            // GetBuffer can return an array longer than the data written, so only the first Length
            // bytes are decoded.
            Received?.Invoke(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
         }
      }

      public void Close()
      {
         Pipe.Close();
      }

      private bool CanUsePipe()
      {
         if (IsAlive && Pipe.IsConnected) return true;

         IsAlive = false;
         return false;
      }
   }
}
