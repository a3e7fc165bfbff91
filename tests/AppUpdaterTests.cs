using System;
using System.IO;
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
        // The stand-in update service (stubs/UpdateService), listing two versions, and the
        // address that the update client reads.
        var installer = Path.GetTempFileName();
        using (var service = Security.Tests.StubServer.Start("UpdateService", out var url, installer, "6.8.495", "6.8.497"))
        {
            try
            {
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
