using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Talks to a helper process that reads one JSON request line and writes one JSON object back.
    /// </summary>
    internal static class Sgx
    {
        /// <summary>
        /// An override for testability that is applied to all calls of <see cref="IsAvailableAsync"/>
        /// </summary>
        public static SgxStatus? StatusOverride;

        /// <summary>
        /// This checks if the SGX host is available, runs SGX selftest to see if it works and is not revoked.
        /// It must be called after the connection with the daemon and the web browser host is established.
        /// </summary>
        /// <returns>The availability status with reason for failure when it's not available.</returns>
        public static async Task<SgxStatus> IsAvailableAsync()
        {
            // The check request is still sent when an override is set, so the helper is exercised
            // either way.
            var response = await RunAsync(new JObject
            {
                ["Check"] = new JObject()
            });

            // The override replaces only the parsed status, never the round trip.
            if (StatusOverride.HasValue)
            {
                return StatusOverride.Value;
            }

            // A missing, empty or unparseable response, or any unknown status, falls through to
            // NotAvailable.
            var checkedJson = response?["Checked"] as JObject;
            switch (checkedJson != null ? Json.GetString(checkedJson, "Status") : null)
            {
                case "Available":
                    return SgxStatus.Available;
                case "NotInstalled":
                    return SgxStatus.NotInstalled;
                default:
                    return SgxStatus.NotAvailable;
            }
        }

        /// <summary>
        /// Uses Intel SGX driver provided to use in a platform through 1Password SGX daemon and web browser host to
        /// decrypt the master key. The daemon and the host are required to be running and the browser host have to be
        /// connected to the daemon, otherwise this would call would stall indefinitely (SDK should callback when it
        /// detects this and update the UI accordingly). It must be called after the connection with the daemon and
        /// the web browser host is established and tested in case that connection is lost later the same way.
        /// </summary>
        public static async Task<byte[]> DeriveMasterKeyAsync(
            string masterPassword, int iterations, byte[] salt, byte[] encryptedMasterKey)
        {
            // Salt and key bytes are serialized by Json.NET as base64 strings.
            JObject response = await RunAsync(new JObject
            {
                ["Derive"] = new JObject
                {
                    ["Iterations"] = iterations,
                    ["Password"] = masterPassword,
                    ["Salt"] = salt,
                    ["EncryptedMasterKey"] = encryptedMasterKey
                }
            });
            // Null when the response is null or has no Derived value; a Derived value that is not
            // bytes or base64 throws on this cast.
            return (byte[])response?["Derived"];
        }

        /// <summary>
        /// Runs on the thread pool because the reads below block until the helper writes its
        /// answer.
        /// </summary>
        private static async Task<JObject> RunAsync(JObject request) => await Task.Run(() =>
        {
            // The helper is looked up next to the assembly that holds Program, not in the working
            // directory.
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "1Password.Sgx.exe"),
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    try
                    {
                        // WriteLine ends the request with a newline, which acts as the end of one
                        // request.
                        process.StandardInput.WriteLine(request.ToString());
                        using (var reader = new JsonTextReader(process.StandardOutput))
                        {
                            try
                            {
                                // Loads exactly one JSON object; a truncated or malformed reply
                                // falls to the null return.
                                JObject response = JObject.Load(reader);

                                // A Crash entry is logged but the response is still returned, so
                                // callers see it without the expected keys.
                                if (response["Crash"] is JValue crash)
                                {
                                    The.Console.Error($"1Password.Sgx.exe crash {(string) crash}");
                                }

                                return response;
                            }
                            catch (JsonReaderException)
                            {
                                return null;
                            }
                        }
                    }
                    finally
                    {
                        // no reason why not to know how much resources 1Password.Sgx.exe child process consumed
                        The.Console.Info($"1Password.Sgx.exe used time {process.TotalProcessorTime}");
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                The.Console.Error($"1Password.Sgx.exe failed\n{exception}");
                // A failed start returns an empty object, not null, which callers read as no
                // result.
                return new JObject();
            }
        });
    }
}
