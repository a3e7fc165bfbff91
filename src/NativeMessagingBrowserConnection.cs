using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;
using MoonSharp.Interpreter;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// One connected browser pipe, framed as a 4-byte native-endian length followed by that many
    /// UTF-8 bytes in each direction.
    /// </summary>
    internal sealed class NativeMessagingBrowserConnection : IBrowserConnection
    {
        private readonly NamedPipeServerStream Pipe;

        public string Name => ProcessInformation.ProcessName;
        public ProcessInformation ProcessInformation { get; }
        public bool IsAlive { get; private set; } = true;

        public NativeMessagingBrowserConnection(NamedPipeServerStream pipe, ProcessInformation processInformation)
        {
            Pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
            this.ProcessInformation = processInformation ?? throw new ArgumentNullException(nameof(processInformation));
        }

        public event Action<string> Received;

        public void Send(string message)
        {
            if (message is null) throw new ArgumentNullException(nameof(message));
            if (!CanUsePipe()) return;

            try
            {
                var byteCount = Encoding.UTF8.GetByteCount(message);
                var bytes = BitConverter.GetBytes(byteCount);
                // Grows the length prefix array in place so prefix and payload go out in one
                // write; a 5-byte message yields a 9-byte buffer.
                Array.Resize(ref bytes, 4 + byteCount);
                Encoding.UTF8.GetBytes(message, 0, message.Length, bytes, 4);
                Pipe.Write(bytes, 0, bytes.Length);
                Pipe.Flush();
            }
            catch (Exception exception) when (exception is IOException || exception is OperationCanceledException || exception is ObjectDisposedException)
            {
                The.Console.Error($"failed to send message via NM\n{exception}");
            }
        }

        /// <summary>
        /// Reads one framed message and raises Received; a short read of the length, a bad length
        /// or the pipe ending inside the message marks the connection dead instead of throwing,
        /// which ends the listener's receive loop.
        /// </summary>
        public void Receive()
        {
            if (!CanUsePipe())
                return;

            var bytes = new byte[4];
            if (Pipe.Read(bytes, 0, bytes.Length) != bytes.Length)
            {
                IsAlive = false;
                return;
            }

            var length = BitConverter.ToInt32(bytes, 0);
            // Lengths outside 0 to 1 MiB are treated as a corrupt stream; a zero length raises
            // Received with an empty string.
            if (length < 0 || length > 1048576)
            {
                The.Console.Warning($"Pipe message length error.");
                IsAlive = false;
                return;
            }

            bytes = new byte[length];
            // A single Read may return fewer bytes than asked, so reads repeat until the message is
            // complete; a read of zero bytes is treated as the end of the connection.
            var offset = 0;
            while (offset < bytes.Length)
            {
                var read = Pipe.Read(bytes, offset, bytes.Length - offset);
                if (read == 0)
                {
                    IsAlive = false;
                    return;
                }
                offset += read;
            }

            Received?.Invoke(Encoding.UTF8.GetString(bytes));
            return;
        }

        public void Close()
            => Pipe.Close();

        /// <summary>
        /// Once false, IsAlive never becomes true again for this instance.
        /// </summary>
        private bool CanUsePipe()
        {
            if (IsAlive && Pipe.IsConnected)
                return true;

            IsAlive = false;
            return false;
        }
    }
}
