using System;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void DefaultsComeFromAppJsonAndAreNotWrittenBackAsUserValues()
    {
        // app.json is read from beside the program, as the app reads it beside the exe.
        var settings = Settings.Create(_ => { });

        Assert.Equal(@"%localappdata%\Security\data.sqlite", settings.DatabasePath);
        Assert.Equal(600, settings.AutoLockSeconds);
        Assert.Equal(10, settings.BrowserMaxNativeMessagingConnections);
        Assert.Equal(TimeSpan.FromDays(1), settings.TimeBetweenCheckForUpdates);
        Assert.Equal("0123456789", settings.PasswordGeneratorCharDigits);
        Assert.Equal(new[] { " ", "-", ".", ",", "_" }, settings.PasswordGeneratorWordSeparators);
        // Every value user.json would hold equals its app.json default, so nothing is written.
        Assert.Empty(settings.ToUserJson().Properties());
    }

    [Fact]
    public void AnIntervalThatDoesNotParseIsUnsetRatherThanZero()
    {
        // The update check treats an unset interval as no further checks; zero would repeat the
        // check at once, without end.
        var update = new JObject { ["timeBetweenCheckForUpdates"] = "daily" };

        Assert.Null(Json.GetTimeSpan(update, "timeBetweenCheckForUpdates"));
    }
}
