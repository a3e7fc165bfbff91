// Stand-in update and crash-report service: the server that the update client (stubs/HockeyApp)
// and the program's AppUpdater and HockeyClientHelper ask. It lists the versions given on its
// command line, serves the one installer file given there, and prints the crash reports it takes.
//
//   dotnet run --project stubs/UpdateService -- <port> <installer file> <version> [<version>...]
//
// It listens on http://127.0.0.1:<port>/, which the app reaches through UPDATE_SERVICE_URL.
//   GET  apps/{app}.json                  the versions, newest first
//   GET  apps/{app}/app_versions/{id}     the installer, for the id of a listed version
//   POST apps/{app}/crashes               a crash report, printed
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.UpdateService
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            if (args.Length < 3 || !int.TryParse(args[0], out var port) || !File.Exists(args[1]) || !args.Skip(2).All(x => Version.TryParse(x, out _)))
            {
                Console.Error.WriteLine("usage: UpdateService <port> <installer file> <version> [<version>...]");
                Environment.ExitCode = 2;
                return;
            }
            var installer = new FileInfo(args[1]);
            // Ids follow the command line; the list goes newest first, as the client takes the first.
            var versions = args.Skip(2).Select((version, index) => (Id: index + 1, Version: version))
                .OrderByDescending(x => Version.Parse(x.Version)).ToArray();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"listening on http://127.0.0.1:{port}/");
            while (true)
            {
                var context = await listener.GetContextAsync();
                var request = context.Request;
                var parts = request.Url.AbsolutePath.Trim('/').Split('/');
                var response = context.Response;
                response.StatusCode = 404;
                byte[] answer = null;
                if (request.HttpMethod == "GET" && parts.Length == 2 && parts[0] == "apps" && parts[1].EndsWith(".json"))
                {
                    var app = parts[1].Substring(0, parts[1].Length - ".json".Length);
                    var list = new JsonArray(versions.Select(x => (JsonNode)new JsonObject
                    {
                        ["id"] = x.Id,
                        ["app_id"] = app,
                        ["version"] = x.Version,
                        ["title"] = $"Version {x.Version}",
                        ["notes"] = "",
                        ["appsize"] = installer.Length,
                        ["timestamp"] = new DateTimeOffset(installer.LastWriteTimeUtc).ToUnixTimeSeconds()
                    }).ToArray());
                    answer = Encoding.UTF8.GetBytes(list.ToJsonString());
                    response.ContentType = "application/json";
                    response.StatusCode = 200;
                }
                else if (request.HttpMethod == "GET" && parts.Length == 4 && parts[0] == "apps" && parts[2] == "app_versions" && versions.Any(x => x.Id.ToString() == parts[3]))
                {
                    answer = File.ReadAllBytes(installer.FullName);
                    response.ContentType = "application/octet-stream";
                    response.StatusCode = 200;
                }
                else if (request.HttpMethod == "POST" && parts.Length == 3 && parts[0] == "apps" && parts[2] == "crashes")
                {
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        Console.WriteLine($"crash report for {parts[1]}:\n{reader.ReadToEnd()}");
                    response.StatusCode = 201;
                }
                Console.WriteLine($"{request.HttpMethod} {request.RawUrl} -> {response.StatusCode}");
                if (answer != null)
                {
                    response.ContentLength64 = answer.Length;
                    response.OutputStream.Write(answer, 0, answer.Length);
                }
                response.Close();
            }
        }
    }
}
