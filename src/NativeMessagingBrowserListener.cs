/*
 * Accepts browser native-messaging connections over a named pipe scoped to the current session,
 * and admits only clients whose host process passes a series of identity checks. Start launches
 * background threads that loop forever: create a pipe instance, wait for a client, run Approve,
 * and on success register a BrowserSession and pump Receive until the connection dies, then
 * unregister it. Approve reads a length-prefixed hello, checks the client's user and session, then
 * inspects the client's parent and, if needed, grandparent process by file name, file hash,
 * certificate trust and publisher. Refused processes are recorded once in the shared
 * RefusedConnections collection on the UI thread.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using TalroNix.OnePassword.WinApi;

namespace TalroNix.OnePassword
{
    internal sealed class NativeMessagingBrowserListener
    {
        /// <summary>
        /// Shared across all listener threads; entries are added only through RunOnUIThread in
        /// AbortConnection.
        /// </summary>
        public static ObservableCollection<ProcessInformation> RefusedConnections { get; } = new ObservableCollection<ProcessInformation>();

        /// <summary>
        /// Creates one thread per allowed connection, and each thread owns at most one pipe
        /// instance at a time, so with a value of 3 up to three browsers can be connected at once.
        /// With zero, no threads start and nothing listens.
        /// </summary>
        public void Start(OperationHistory operationHistory, int maxNativeMessagingConnections)
        {
            // Including the session id keeps listeners in different Windows sessions on separate
            // pipes, for example a session id of 2 gives the name 1password.2.
            var pipeName = $"1password.{Process.GetCurrentProcess().SessionId}";
            operationHistory.Add("native messaging", $"pipe: {pipeName}, max connections: {maxNativeMessagingConnections}");

            for (var index = 0; index < maxNativeMessagingConnections; ++index)
            {
                var thread = new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            // The instance limit equals the thread count, so every thread can hold
                            // a waiting instance. The using block disposes the pipe whenever an
                            // iteration ends, including a refused approval.
                            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxNativeMessagingConnections, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                            {
                                pipe.WaitForConnection();
                                The.Console.Info($"connected");

                                // A null connection means the client was refused; continue
                                // disposes this pipe and the loop opens a fresh instance.
                                var (connection, hello) = Approve(pipe);
                                if (connection is null)
                                    continue;

                                The.BrowserManager.Add(new BrowserSession(connection, hello));

                                // The finally block ensures the session is removed from the
                                // manager even if Receive throws.
                                try
                                {
                                    while (connection.IsAlive)
                                        connection.Receive();
                                }
                                finally
                                {
                                    The.BrowserManager.Remove(connection);
                                }

                                The.Console.Info($"Connection to {connection.Name} ended.");
                            }
                        }
                        catch (Exception exception)
                        {
                            // Any failure is logged and the while loop starts over with a new
                            // pipe, so one bad client never stops this thread.
                            The.Console.Error($"pipe error\n{exception}");
                        }
                    }
                });
                // Background threads do not keep the process alive when the application exits.
                thread.IsBackground = true;
                thread.Name = $"{nameof(NativeMessagingBrowserListener)}{index}";
                thread.Start();
            }
        }

        /// <summary>
        /// Returns both items null on any refusal; otherwise returns a connection wrapping the pipe
        /// plus the parsed hello. The checks run in order: message framing, user name, session,
        /// client process id, then the host process checks.
        /// </summary>
        private (NativeMessagingBrowserConnection, JObject) Approve(NamedPipeServerStream pipe)
        {
            if (pipe is null)
                throw new ArgumentNullException(nameof(pipe));

            var pipeName = "pipe";
            The.Console.Info($"Approving pipe connection {pipeName}.");

            // The hello is a 4-byte length in BitConverter byte order followed by that many bytes;
            // a short read of either part is treated as a refusal.
            var bytes = new byte[4];
            if (pipe.Read(bytes, 0, bytes.Length) != bytes.Length)
            {
                The.Console.Warning($"Pipe state length read error.");
                return (null, null);
            }
            var stateLength = BitConverter.ToInt32(bytes, 0);
            // Accepts lengths from 1 to 1048576 bytes, so a negative or oversized prefix cannot
            // trigger a huge allocation.
            if (stateLength < 1 || stateLength > 1048576)
            {
                The.Console.Warning($"Pipe state length error.");
                return (null, null);
            }
            bytes = new byte[stateLength];
            if (pipe.Read(bytes, 0, bytes.Length) != bytes.Length)
            {
                The.Console.Warning($"Pipe state read error.");
                return (null, null);
            }
            // The first byte must be '~'; the JSON text starts after it, so a 5-byte body '~' +
            // '{"a"}'-style text decodes bytes 1 through 4.
            if (bytes[0] != '~')
            {
                The.Console.Warning($"Pipe state format error.");
                return (null, null);
            }
            var hello = Json.TryParse(Encoding.UTF8.GetString(bytes, 1, bytes.Length - 1));

            Process process = null;
            string fileName = null;
            string publisher = null;

            // The client must run as the same user as this process.
            var impersonationUserName = pipe.GetImpersonationUserName();
            if (impersonationUserName != Environment.UserName)
            {
                The.Console.Warning($"Refusing connection from {impersonationUserName}.");
                return (null, null);
            }

            if (!Kernel32.GetNamedPipeClientSessionId(pipe.SafePipeHandle.DangerousGetHandle(), out var sessionId))
            {
                The.Console.Warning($"Refusing connection from {impersonationUserName}, can't get pipe session id.");
                return (null, null);
            }

            if (sessionId != Process.GetCurrentProcess().SessionId)
            {
                The.Console.Warning($"Refusing connection from {impersonationUserName}, session id mismatch.");
                return (null, null);
            }

            if (!Kernel32.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var connectionProcessId))
            {
                The.Console.Warning($"Refusing connection from {impersonationUserName}, can't get pipe process id.");
                return (null, null);
            }

            // Starts at the parent of the connecting process rather than the process itself; on
            // the second attempt the grandparent is checked instead.
            var processId = GetParentProcessId(connectionProcessId);
            // Attempt 0 failures fall through to attempt 1 with continue; only a failure on
            // attempt 1 refuses the connection.
            for (var attempt = 0; attempt < 2; ++attempt)
            {
                if (attempt > 0)
                {
                    processId = GetParentProcessId(processId);
                    // GetParentProcessId returns 0 when the process is not found in the snapshot.
                    if (processId == 0)
                    {
                        The.Console.Warning($"Refusing connection from {impersonationUserName}, can't get host parent process id.");
                        return (null, null);
                    }
                }

                process = Process.GetProcessById(processId);
                if (process is null)
                {
                    if (attempt == 0)
                        continue;

                    The.Console.Warning($"Refusing connection from {impersonationUserName}, can't get host parent process.");
                    return (null, null);
                }

                fileName = ProcessExtensions.GetProcessFileName(processId);

                // A host whose file is RuntimeBroker.exe in the system folder is accepted without
                // certificate or publisher checks.
                if (string.Equals(fileName, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), $"RuntimeBroker.exe"), StringComparison.OrdinalIgnoreCase))
                    break;

                if (fileName is null)
                {
                    if (attempt == 0)
                        continue;

                    The.Console.Warning($"Refusing connection from {impersonationUserName}, can't get process file name.");
                    AbortConnection();
                    return (null, null);
                }

                X509Certificate2 certificate = null;
                try
                {
                    certificate = new X509Certificate2(fileName);

                    // The file's signed hash must match its contents. A certificate that fails chain
                    // verification is still accepted when it is in the user or machine
                    // TrustedPublisher store.
                    if (!FileSignatureIsIntact(fileName) || !certificate.Verify() && !CertificateIsTrusted(StoreLocation.CurrentUser, certificate)
                        && !CertificateIsTrusted(StoreLocation.LocalMachine, certificate))
                    {
                        if (attempt == 0)
                            continue;

                        The.Console.Error($"Refusing helper connection from \"{fileName}\", because of untrusted certificate.");
                        AbortConnection(certificate);
                        return (null, null);
                    }
                }
                catch (CryptographicException)
                {
                    if (attempt == 0)
                        continue;

                    The.Console.Error($"Refusing helper connection from \"{fileName}\", because of untrusted certificate.");
                    AbortConnection(certificate);
                    return (null, null);
                }

                // The certificate's simple name is the publisher string compared against the
                // whitelist.
                publisher = certificate.GetNameInfo(X509NameType.SimpleName, false);

                if (!BrowsersWhitelist.IsKnownPublisher(publisher))
                {
                    if (attempt == 0)
                        continue;

                    The.Console.Error($"Refusing helper connection from \"{fileName}\", because of untrusted publisher {publisher}.");
                    AbortConnection(certificate);
                    return (null, null);
                }

                // Reached only when every check passed for this attempt's process.
                break;
            }

            // process, fileName and publisher hold the values from the accepted attempt.
            var processInformation = new ProcessInformation(process, fileName, publisher);
            The.TaskbarNotificationIcon.NotifyBrowserConnected(processInformation);
            return (new NativeMessagingBrowserConnection(pipe, processInformation), hello);

            // Local function that captures process, fileName and publisher from the enclosing
            // method, so it reports whichever process failed on the last attempt.
            void AbortConnection(X509Certificate2 discoveredCertificate = null)
            {
                // Certificate details are logged only when a certificate was found and the
                // notification call returns true.
                if (The.TaskbarNotificationIcon.NotifyRejectedConnection(process.Id, true)
                    && discoveredCertificate != null)
                {
                    App.Current.LogCertificateDetails(discoveredCertificate);
                }

                The.AppHost.RunOnUIThread(() =>
                {
                    // An entry counts as a duplicate if it has the same process id, or the same
                    // file name and publisher; a missing publisher is stored as "unidentified
                    // publisher".
                    if (!RefusedConnections.Any(x => x.ProcessId == process.Id || x.FileName == fileName && x.Publisher == publisher))
                    {
                        RefusedConnections.Add(new ProcessInformation(process, fileName, publisher ?? "unidentified publisher"));
                    }
                });
            }
        }

        /// <summary>
        /// Looks the certificate up in the TrustedPublisher store at the given location, opened
        /// read-only and closed by the using block.
        /// </summary>
        private static bool CertificateIsTrusted(StoreLocation storeLocation, X509Certificate2 certificate)
        {
            using (var store = new X509Store(StoreName.TrustedPublisher, storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Contains(certificate);
            }
        }

        /// <summary>
        /// Field order and types mirror the native file-info structure passed to WinVerifyTrust, so
        /// they must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo
        {
            public int StructSize;
            public IntPtr FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Mirrors the native trust-data structure; UnionChoice selects the file variant, so
        /// FileInfo points at a WinTrustFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UIChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr FileInfo;
            public int StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public int ProvFlags;
            public int UIContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData data);

        /// <summary>
        /// Checks that the Authenticode hash of the file matches its embedded signature.
        /// </summary>
        internal static bool FileSignatureIsIntact(string fileName)
        {
            // Both the path string and the file-info block live in unmanaged memory because
            // WinVerifyTrust reads them through pointers; the finally block frees both.
            var filePath = Marshal.StringToHGlobalUni(fileName);
            var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // The block was just allocated, so there is no old structure to release before
                // writing.
                Marshal.StructureToPtr(new WinTrustFileInfo { StructSize = Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = filePath }, fileInfo, false);
                var data = new WinTrustData
                {
                    StructSize = Marshal.SizeOf(typeof(WinTrustData)),
                    UIChoice = 2, // no UI
                    UnionChoice = 1, // file
                    FileInfo = fileInfo,
                    ProvFlags = 0x200, // verify the hash only
                };
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // WinVerifyTrust returns 0 on success; any other code, including a missing or
                // tampered signature, yields false.
                return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
            }
            finally
            {
                Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(filePath);
            }
        }

        /// <summary>
        /// Walks a snapshot of all processes with Process32First and Process32Next to find the
        /// entry for processId and return its parent id; returns 0 if no entry matches.
        /// </summary>
        public static int GetParentProcessId(int processId)
        {
            var handle = IntPtr.Zero;
            try
            {
                // Flag 2 requests a process snapshot, and the process id argument is ignored for
                // that kind.
                handle = Kernel32.CreateToolhelp32Snapshot(2, 0);
                var processEntry = new Kernel32.PROCESSENTRY32 { dwSize = Marshal.SizeOf(typeof(Kernel32.PROCESSENTRY32)) };
                if (Kernel32.Process32First(handle, ref processEntry))
                {
                    do
                    {
                        if (processEntry.th32ProcessID == processId)
                            return processEntry.th32ParentProcessID;
                    }
                    while (Kernel32.Process32Next(handle, ref processEntry));
                }
            }
            finally
            {
                // Runs on both the found and not-found paths, releasing the snapshot handle.
                Kernel32.CloseHandle(handle);
            }

            return 0;
        }
    }
}
