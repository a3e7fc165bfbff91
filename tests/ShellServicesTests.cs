using TalroNix.OnePassword;
using Xunit;

public class ShellServicesTests
{
    [Fact]
    public void ProxyConfigsAreEqualByValueAndNullOnlyEqualsNull()
    {
        var a = new ProxyConfig { Address = "http://proxy:8080", UserName = "u", Password = "p" };
        var b = new ProxyConfig { Address = "http://proxy:8080", UserName = "u", Password = "p" };

        // == compares the values, not the references, and equal configs must share a hash code for
        // dictionaries and sets to match them.
        Assert.True(a == b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        // Only the password differs, so the password is part of equality.
        Assert.True(a != new ProxyConfig { Address = "http://proxy:8080", UserName = "u", Password = "q" });
        Assert.True(a != null);
        // The cast makes == resolve to ProxyConfig's operator rather than a reference comparison.
        Assert.True((ProxyConfig)null == null);
    }

    [Fact]
    public void RemoveDefaultsClearsBlankFieldsSoTheConfigIsEmptyAndEqualsTheDefault()
    {
        var blank = new ProxyConfig { Address = "", UserName = "", Password = "" };
        var withAddress = new ProxyConfig { Address = "http://proxy:8080", UserName = "" };

        // RemoveDefaults turns blank strings into null, which is why the blank config equals
        // CreateDefault and is empty.
        blank.RemoveDefaults();
        withAddress.RemoveDefaults();

        Assert.True(blank.IsEmpty);
        Assert.True(blank == ProxyConfig.CreateDefault());
        Assert.Equal("http://proxy:8080", withAddress.Address);
        Assert.Null(withAddress.UserName);
        Assert.False(withAddress.IsEmpty);
    }

    [Fact]
    public void ARegistryExpectationIsMetOnlyByTheSameStringAndUndeterminedWhenAbsent()
    {
        var expectation = new RegistryExpectation(@"HKEY_CURRENT_USER\Software\Classes\x", "", "\"app.exe\" \"%1\"");

        Assert.True(expectation.IsMetBy("\"app.exe\" \"%1\""));
        Assert.False(expectation.IsMetBy("\"other.exe\" \"%1\""));
        // A value of another type, here an int, never meets a string expectation.
        Assert.False(expectation.IsMetBy(1));
        // A null value is taken as absent: neither met nor unmet.
        Assert.Null(expectation.IsMetBy(null));
    }
}
