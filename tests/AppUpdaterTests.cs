using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.HockeyApp;
using TalroNix.OnePassword;
using Xunit;

/// <summary>
/// The update check takes the app online, and the linked Watchtower would then download from
/// its address, so these tests run apart from the others.
/// </summary>
[CollectionDefinition("online", DisableParallelization = true)]
public class OnlineCollection { }

[Collection("online")]
public class AppUpdaterTests
{
    [Fact]
    public async Task ANewerListedVersionIsOfferedAndNoneWhenNoneIsNewer()
    {
        // The stand-in update service (stubs/UpdateService) on a free loopback port, listing two
        // versions, and the address that the update client reads.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var installer = Path.GetTempFileName();
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "UpdateService", "bin", configuration, "net10.0", "UpdateService.dll"), port.ToString(), installer, "6.8.495", "6.8.497" })
            startInfo.ArgumentList.Add(argument);
        using (var service = Process.Start(startInfo))
        {
            try
            {
                // The service writes its URL once it listens.
                var url = service.StandardOutput.ReadLine()?.Substring("listening on ".Length);
                _ = Task.Run(() => service.StandardOutput.ReadToEnd());
                Environment.SetEnvironmentVariable("UPDATE_SERVICE_URL", url);
                App.Current.IsNetworkAvailable = true;

                // As App starts the update client, with the version it runs.
                HockeyClient.Current.Configure("test");
                HockeyClient.Current.PlatformHelper.AppVersion = "6.8.496";
                var updater = new AppUpdater();
                Assert.Equal("6.8.497", (await updater.CheckForUpdatesAsync())?.Version);
                Assert.Equal("6.8.497", updater.NewVersion.Version);

                HockeyClient.Current.PlatformHelper.AppVersion = "6.8.497";
                Assert.Null(await new AppUpdater().CheckForUpdatesAsync());
            }
            finally
            {
                App.Current.IsNetworkAvailable = false;
                Environment.SetEnvironmentVariable("UPDATE_SERVICE_URL", null);
                service.Kill();
                File.Delete(installer);
            }
        }
    }
}
