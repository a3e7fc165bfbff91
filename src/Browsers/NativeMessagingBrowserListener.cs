/*
 * Runs a fixed pool of background threads, each serving one instance of a session-named pipe in an
 * endless accept loop. For each client, Approve reads a length-prefixed start-up block and checks
 * that the client runs as the same user and in the same session. It then walks two steps up the
 * process tree to the host process and requires that process's executable to pass certificate
 * Verify, an Authenticode hash check, and a publisher lookup in WebSocketClientsWhitelist. An
 * approved pipe is wrapped in a NativeMessagingBrowserConnection, registered with the browser
 * manager, and pumped with Receive until it dies. A refused pipe is disposed, and the thread waits
 * for the next client. Refusals made after the host process is found are also recorded for the
 * user interface.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.WinApi;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.Browsers
{
   public sealed class NativeMessagingBrowserListener
   {
      private static class EventIds
      {
         public const int Base = 0000;
         public const int PipeError = 0001;
         public const int RefusingOtherUserConnection = 0002;
         public const int ApprovingConnection = 0003;
      }

      private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<NativeMessagingBrowserListener>();

      public void Start(int maxNativeMessagingConnections)
      {
         // The session id in the name gives each logon session its own pipe. Approve separately
         // rejects clients whose session differs.
         var pipeName = $"1password.{Process.GetCurrentProcess().SessionId}";
         Logger.LogInformation(EventIds.Base, "starting {maxConnections} listeners of {pipeName}", maxNativeMessagingConnections, pipeName);

         // The same count is passed as the pipe's maximum number of instances, so every thread can
         // hold a waiting instance at the same time.
         for (var index = 0; index < maxNativeMessagingConnections; index++)
         {
            var thread = new Thread(() =>
            {
               while (true)
               {
                  try
                  {
                     // A fresh server instance is made for each client. The using disposes it when
                     // the client ends or is refused, and the loop then creates the next one.
                     using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxNativeMessagingConnections, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                     {
                        pipe.WaitForConnection();

                        Logger.LogInformation(EventIds.Base, "connected");

                        var (connection, initConfigObject) = Approve(pipe);
                        // continue leaves the using block, so a refused pipe is disposed before a
                        // new instance starts waiting.
                        if (connection == null) continue;

                        var browserApi = new BrowserApi(connection);
                        var browserSession = new BrowserSession(browserApi, initConfigObject);

                        The.BrowserManager.Add(browserSession);
                        try
                        {
                           // Receive blocks on the pipe, so this thread serves exactly this client
                           // until IsAlive becomes false.
                           while (connection.IsAlive)
                              connection.Receive();
                        }
                        finally
                        {
                           // Removal runs even when Receive throws. The exception is then logged
                           // by the outer catch, and the loop starts a new instance.
                           The.BrowserManager.Remove(connection);
                        }
                     }
                  }
                  catch (Exception ex)
                  {
                     Logger.LogError(EventIds.PipeError, ex, "pipe error");
                  }

                  Logger.LogInformation(EventIds.Base, "ended.");
               }
               // ReSharper disable once FunctionNeverReturns
            })
            {
               // Background threads do not keep the process running at shutdown.
               IsBackground = true,
               Name = $"{nameof(NativeMessagingBrowserListener)}{index}"
            };

            thread.Start();
         }
      }

      /// <summary>
      /// Returns the connection together with the parsed start-up object, or (null, null) at the
      /// first failed check. The checks run in this order: framing, leading '~', same user, same
      /// session, client pid, grandparent pid, process, file name, certificate and hash, publisher.
      /// The start-up block is read before any identity check, so a refused client has already sent
      /// it.
      /// </summary>
      [SuppressMessage("ReSharper", "AccessToDisposedClosure")]
      // ReSharper disable once CognitiveComplexity
      private (NativeMessagingBrowserConnection connection, JObject initConfigObject) Approve(NamedPipeServerStream pipe)
      {
         if (pipe == null) throw new ArgumentNullException(nameof(pipe));

         var connectionName = "pipe";
         Logger.LogInformation(EventIds.ApprovingConnection, "Approving pipe connection {connectionName}.", connectionName);

         // The first message uses the same framing as NativeMessagingBrowserConnection: a 4-byte
         // length followed by the body.
         var bufferLength = new byte[4];
         if (pipe.Read(bufferLength, 0, bufferLength.Length) != bufferLength.Length)
         {
            Logger.LogWarning(EventIds.Base, "Pipe state length read error.");
            return (null, null);
         }

         var stateLength = BitConverter.ToInt32(bufferLength, 0);
         // The length must lie between 1 and 1,048,576 bytes. Zero, negative or larger values
         // refuse the client before the body buffer is allocated.
         if (stateLength < 1 || stateLength > 1024 * 1024)
         {
            Logger.LogWarning(EventIds.Base, "Pipe state length error.");
            return (null, null);
         }

         bufferLength = new byte[stateLength];
         if (pipe.Read(bufferLength, 0, bufferLength.Length) != bufferLength.Length)
         {
            Logger.LogWarning(EventIds.Base, "Pipe state read error.");
            return (null, null);
         }
         // The body must begin with '~'. Only the bytes after it are parsed, so a 3-byte body
         // "~{}" hands "{}" to Json.TryParse.
         if (bufferLength[0] != '~')
         {
            Logger.LogWarning(EventIds.Base, "Pipe state format error.");
            return (null, null);
         }

         var initConfigObject = Json.TryParse(Encoding.UTF8.GetString(bufferLength, 1, bufferLength.Length - 1));

         Process process;
         string fileName = null;
         string publisher = null;

         // Compares the user the pipe client runs as with this process's user name, as an exact
         // string comparison.
         var impersonationUserName = pipe.GetImpersonationUserName();
         if (impersonationUserName != Environment.UserName)
         {
            // 1Password must not be shared between different users for the foggy sake of security.
            Logger.LogWarning(EventIds.RefusingOtherUserConnection, "Refusing connection from {userName}.", impersonationUserName);

            return (null, null);
         }

         // The raw handle is only borrowed here; the pipe object keeps ownership and closes it.
         if (!Kernel32.GetNamedPipeClientSessionId(pipe.SafePipeHandle.DangerousGetHandle(), out var sessionId))
         {
            Logger.LogWarning(EventIds.RefusingOtherUserConnection, "Refusing connection from {userName}, can't get pipe session id.", impersonationUserName);
            return (null, null);
         }

         if (sessionId != Process.GetCurrentProcess().SessionId)
         {
            Logger.LogWarning(EventIds.RefusingOtherUserConnection, "Refusing connection from {userName}, session id mismatch.", impersonationUserName);
            return (null, null);
         }

         if (!Kernel32.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var processId))
         {
            Logger.LogWarning(EventIds.RefusingOtherUserConnection, "Refusing connection from {userName}, can't get pipe process id.", impersonationUserName);
            return (null, null);
         }

         // we are in WOW64 mode, the OBJECT HANDLE will be owned by preferred browser's parent process, first parent is 32bit-process that exits after CreateProcess
         processId = GetParentProcessId(processId);
         // After the two hops, a result of 0 means a process could not be found in the snapshot.
         processId = GetParentProcessId(processId);
         if (processId == 0)
         {
            Logger.LogWarning(EventIds.RefusingOtherUserConnection, "Refusing connection from {userName}, can't get host parent process id.", impersonationUserName);
            return (null, null);
         }

         process = Process.GetProcessById(processId);
         if (process == null)
         {
            Logger.LogWarning(EventIds.RefusingOtherUserConnection, "Refusing connection from {userName}, can't get host parent process.", impersonationUserName);
            return (null, null);
         }

         // From here on, every refusal also calls Faq, because the host process is now known and
         // can be listed.
         fileName = ProcessExtensions.GetProcessFileName(processId);
         if (fileName == null)
         {
            Logger.LogWarning(EventIds.RefusingOtherUserConnection, "Refusing connection from {userName}, can't get process file name.", impersonationUserName);
            Faq();
            return (null, null);
         }

         // Verify checks the signer certificate, and IsFileSignatureValid checks that the file's
         // contents match its signature. Both must pass.
         var fileNameCertificate = new X509Certificate2(fileName);
         if (!fileNameCertificate.Verify() || !IsFileSignatureValid(fileName))
         {
            Logger.LogError(EventIds.Base, "Refusing helper connection from \"{browserProcessFileName}\", because of untrusted certificate.", fileName);

            Faq();
            return (null, null);
         }

         // The publisher is the certificate's simple name, matched as an exact key against the
         // whitelist table, which contains no origins for this path.
         publisher = fileNameCertificate.GetNameInfo(X509NameType.SimpleName, false);
         if (!WebSocketClientsWhitelist.IsKnownPublisher(publisher))
         {
            Logger.LogError(EventIds.Base, "Refusing helper connection from \"{browserProcessFileName}\", because of untrusted publisher.", fileName);

            Faq();
            return (null, null);
         }

         var processInformation = new ProcessInformation(process, fileName, publisher);

         // The tray icon is notified before the connection object exists, so the notification
         // shows even if a later step throws.
         The.TaskbarNotificationIcon.NotifyBrowserConnected(processInformation);

         var connection = new NativeMessagingBrowserConnection(connectionName, pipe, processInformation);
         return (connection, initConfigObject);

         // Notifies the tray icon of the refusal. Then, on the UI thread, it adds the process to
         // the shared RefusedConnections list unless an entry with the same process id, or with
         // the same file name and publisher, is already present. When the file name check fails,
         // publisher is still null, so the entry stores "unidentified publisher".
         void Faq()
         {
            The.TaskbarNotificationIcon.NotifyRejectedConnection(process.Id, true);
            The.AppHost.RunOnUIThread(() =>
            {
               if (!WebSocketBrowserConnection.RefusedConnections.Any(x => x.ProcessId == process.Id ||
                                                                           (x.FileName == fileName && x.Publisher == publisher)))
               {
                  WebSocketBrowserConnection.RefusedConnections.Add(new ProcessInformation(process, fileName, publisher ?? "unidentified publisher"));
               }
            });
         }
      }

      /// <summary>
      /// Scans a system-wide process snapshot for the given pid and returns its parent pid, or 0
      /// when the pid is not in the snapshot. The snapshot handle is closed in finally on every
      /// path, including the early return from inside the loop.
      /// </summary>
      private static int GetParentProcessId(int processId)
      {
         var snapHandle = Kernel32.CreateToolhelp32Snapshot(0x00000002 /*TH32CS_SNAPPROCESS*/, 0);
         try
         {
            // dwSize must hold the structure size before Process32First is called, which reads it
            // to know the layout being filled.
            var entry = new Kernel32.PROCESSENTRY32 {dwSize = Marshal.SizeOf(typeof(Kernel32.PROCESSENTRY32))};
            if (Kernel32.Process32First(snapHandle, ref entry))
            {
               do
               {
                  if (entry.th32ProcessID == processId)
                     return entry.th32ParentProcessID;
               }
               while (Kernel32.Process32Next(snapHandle, ref entry));
            }
         }
         finally
         {
            Kernel32.CloseHandle(snapHandle);
         }

         return 0;
      }

      /// <summary>
      /// Sequential layout mirrors the native WINTRUST_FILE_INFO field order. Only cbStruct and the
      /// path pointer are filled in.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      private struct WinTrustFileInfo
      {
         public uint cbStruct;
         public IntPtr pcwszFilePath;
         public IntPtr hFile;
         public IntPtr pgKnownSubject;
      }

      /// <summary>
      /// Sequential layout mirrors the native WINTRUST_DATA field order. The union member is a
      /// single pointer, so pFile stands for it.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      private struct WinTrustData
      {
         public uint cbStruct;
         public IntPtr pPolicyCallbackData;
         public IntPtr pSIPClientData;
         public uint dwUIChoice;
         public uint fdwRevocationChecks;
         public uint dwUnionChoice;
         public IntPtr pFile;
         public uint dwStateAction;
         public IntPtr hWVTStateData;
         public IntPtr pwszURLReference;
         public uint dwProvFlags;
         public uint dwUIContext;
         public IntPtr pSignatureSettings;
      }

      [DllImport("wintrust.dll", ExactSpelling = true)]
      private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

      /// <summary>
      /// Returns true when the embedded Authenticode signature of the file matches its contents;
      /// the certificate chain is left to Verify.
      /// </summary>
      private static bool IsFileSignatureValid(string fileName)
      {
         // The path string and the file-info structure live in unmanaged memory because
         // WinTrustData refers to them by raw pointer. Both are freed in finally, after the call
         // has returned.
         var path = Marshal.StringToHGlobalUni(fileName);
         var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
         try
         {
            Marshal.StructureToPtr(new WinTrustFileInfo {cbStruct = (uint) Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = path}, fileInfo, false);
            // No UI is shown, the union holds file information, and the hash-only flag limits the
            // check to matching the file's hash against its signature.
            var data = new WinTrustData {cbStruct = (uint) Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = 2 /*WTD_UI_NONE*/, dwUnionChoice = 1 /*WTD_CHOICE_FILE*/, pFile = fileInfo, dwProvFlags = 0x200 /*WTD_HASH_ONLY_FLAG*/};
            // WinVerifyTrust returns 0 on success, and any other status code gives false.
            return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE") /*WINTRUST_ACTION_GENERIC_VERIFY_V2*/, ref data) == 0;
         }
         finally
         {
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(path);
         }
      }
   }
}
