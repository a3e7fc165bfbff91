/*
 * Decides whether the process that owns a local TCP port may open a web socket connection claiming
 * a given origin. Each process on the port is checked in turn: it must be findable, run in the
 * current terminal session, have a resolvable executable path, and carry a certificate that
 * verifies and a file signature that is intact. The certificate's subject simple name then selects
 * a list of allowed origins, and the claimed origin must appear in that list exactly. The out
 * values report the checked process, its file name, its publisher, and whether the caller should
 * show a notification.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using TalroNix.OnePassword.WinApi;
using Microsoft.Extensions.Logging;


namespace TalroNix.OnePassword.Browsers
{
   internal static class WebSocketClientsWhitelist
   {
      private static class EventIds
      {
         public const int Unknown = 0000;
      }

      /// <summary>
      /// Shared by every check below, so refusals are logged with the reason that stopped them.
      /// </summary>
      private static readonly ILogger Logger = The.LoggerFactory.CreateLogger("WebSocketClientsWhitelist");

      /// <summary>
      /// Origin strings are grouped by extension URL scheme, and one array can back several
      /// publishers in the map below.
      /// </summary>
      private static readonly string[] ChromeExtensionOrigins =
         {
            "chrome-extension://jcjaoeifeheahnjbolddgagkiahngegm",
            "chrome-extension://aomjjhallfgjeglblehebfpbcfeobpgk",
            "chrome-extension://phicbbndgmmpogmijjkbmdhpioaieaha",
            "chrome-extension://fpnbobholfpcolmkinlokiaaanjilcop",
            "chrome-extension://ffgeebhnlfcekjbfekfppddlklaopmok",
         };

      private static readonly string[] FirefoxExtensionOrigins =
         {
            "resource://onepassword-at-talronix-dot-com",
            "resource://onepassword4-at-talronix-dot-com",
         };

      private static readonly string[] SafariExtensionOrigins =
         {
            "safari-extension://com.talronix.onepassword4",
         };

      private static readonly string[] EdgeExtensionOrigins =
         {
            "https://1PasswordPasswordManagerandSecureWallet_pyvz5g3wbhv24:0",
         };

      /// <summary>
      /// Keys are matched against the signer's simple name with the default ordinal, case-sensitive
      /// comparer. That is why names differing only in letter case or a trailing period need
      /// separate entries.
      /// </summary>
      private static Dictionary<string, string[]> OriginsByCompany = new Dictionary<string, string[]>
                                                                        {
                                                                           ["Google Inc"] = ChromeExtensionOrigins,
                                                                           ["YANDEX LLC"] = ChromeExtensionOrigins,
                                                                           ["Yandex LLC"] = ChromeExtensionOrigins,
                                                                           ["Opera Software ASA"] = ChromeExtensionOrigins,
                                                                           ["Opera Software AS"] = ChromeExtensionOrigins,
                                                                           ["WhiteHat Security, Inc."] = ChromeExtensionOrigins,
                                                                           ["Vivaldi Technologies AS"] = ChromeExtensionOrigins,
                                                                           ["Comodo Security Solutions"] = ChromeExtensionOrigins,
                                                                           ["Brave Software, Inc."] = ChromeExtensionOrigins,

                                                                           ["Apple Inc."] = SafariExtensionOrigins,

                                                                           ["Mozilla Corporation"] = FirefoxExtensionOrigins,
                                                                           ["Waterfox Ltd."] = FirefoxExtensionOrigins,
                                                                           ["Waterfox Ltd"] = FirefoxExtensionOrigins,

                                                                           ["Microsoft Corporation"] = EdgeExtensionOrigins,
                                                                        };

      public static bool IsAllowedToConnectFromLocalPort(int port, string origin, out Process browserProcess, out string browserProcessFileName, out string browserPublisher, out bool showNotification)
      {
         // These defaults are what callers get when no process owns the port. In that case
         // showNotification stays true.
         browserProcess = null;
         browserProcessFileName = null;
         browserPublisher = null;
         showNotification = true;

         // The out values are overwritten on every pass. If no process is allowed, they describe
         // the last process checked. The first process that passes returns true with its own
         // values.
         foreach (int processId in ProcessExtensions.EnumerateProcessIdByTcpPort(port))
         {
            if (IsAllowedToConnectFromProcessId(port, processId, origin, out browserProcess, out browserProcessFileName, out browserPublisher, out showNotification))
            {
               return true;
            }
         }

         return false;
      }

      public static bool IsSelf(int port)
      {
         // Lets callers spot a connection whose client end is one of this process's own sockets.
         var selfProcessId = Process.GetCurrentProcess().Id;
         return ProcessExtensions.EnumerateProcessIdByTcpPort(port).Contains(selfProcessId);
      }

      private static bool IsAllowedToConnectFromProcessId(int port, int processId, string origin, out Process process, out string browserProcessFileName, out string browserPublisher, out bool showNotification)
      {
         browserProcessFileName = null;
         browserPublisher = null;

         // This is null when the process has already exited or cannot be queried.
         process = FindProcess(processId);
         showNotification = true;

         if (process == null)
         {
            Logger.LogError(EventIds.Unknown, "Failed to find or access process #{processId} that initiated web socket connection on port {port} and origin {origin}.", processId, port, origin);
            return false;
         }

         // A request from another terminal session is refused quietly. showNotification is cleared
         // so the user in this session is not prompted about it.
         if (process.SessionId != Process.GetCurrentProcess().SessionId)
         {
            showNotification = false;
            Logger.LogError(EventIds.Unknown, "Refusing helper connection from \"{browserProcessFileName}\" from port {port} and origin {origin}, because of request coming from another terminal session.", processId, port, origin);
            return false;
         }

         // A null result here means the process could not be opened to read its executable path.
         browserProcessFileName = ProcessExtensions.GetProcessFileName(processId);
         if (browserProcessFileName == null)
         {
            Logger.LogError(EventIds.Unknown, "Failed to open process #{processId} that initiated web socket connection on port {port} and origin {origin}.", processId, port, origin);
            return false;
         }

         // The certificate is read from the executable file, so an unsigned file throws here
         // instead of returning false. The file's own signature must match its contents too.
         var fileNameCertificate = new X509Certificate2(browserProcessFileName);

         // Both checks must pass. The first validates the certificate chain, and the second is a
         // separate check that the file's signature is intact.
         if (!fileNameCertificate.Verify() || !NativeMessagingBrowserListener.FileSignatureIsIntact(browserProcessFileName))
         {
            Logger.LogError(EventIds.Unknown, "Refusing helper connection from \"{browserProcessFileName}\" from port {port} and origin {origin}, because of untrusted certificate.", browserProcessFileName, port, origin);
            return false;
         }

         // Passing false to GetNameInfo selects the subject rather than the issuer, so this is the
         // signer's simple name. That name is used as the key into the publisher map.
         browserPublisher = fileNameCertificate.GetNameInfo(X509NameType.SimpleName, false);

         if (!OriginsByCompany.TryGetValue(browserPublisher, out var allowedOrigins))
         {
            Logger.LogError(EventIds.Unknown, "Refusing helper connection from \"{browserProcessFileName}\" from port {port} and origin {origin}, because of untrusted publisher.", browserProcessFileName, port, origin);
            return false;
         }

         // The origin must equal a listed string exactly. For example, a publisher mapped to the
         // single-entry array accepts only that one string; any other scheme or a different letter
         // case is refused.
         if (!allowedOrigins.Contains(origin))
         {
            Logger.LogError(EventIds.Unknown, "Refusing helper connection from \"{browserProcessFileName}\" from port {port} and origin {origin}, because of untrusted origin.", browserProcessFileName, port, origin);
            return false;
         }

         return true;
      }

      /// <summary>
      /// Applies the same exact-name lookup as the connection check. Because of that, a null
      /// publisher throws from the dictionary rather than returning false.
      /// </summary>
      public static bool IsKnownPublisher(string publisher)
      {
         return OriginsByCompany.TryGetValue(publisher, out _);
      }

      /// <summary>
      /// Converts the exceptions GetProcessById raises for an absent or inaccessible process into
      /// null. Callers can then treat "gone" and "unknown" the same way.
      /// </summary>
      private static Process FindProcess(int processId)
      {
         try
         {
            return Process.GetProcessById(processId);
         }
         catch (ArgumentException)
         {
         }
         catch (InvalidOperationException)
         {
         }

         return null;
      }
   }
}
