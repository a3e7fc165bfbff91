using TalroNix.OnePassword;
using Xunit;

public class ParsedUrlTests
{
    [Fact]
    public void SplitsHostPathAndQueryAndTakesAnAmpersandForTheQueryStart()
    {
        // With no "?", the "&" after "c/" starts the query; "%20" decodes to a space, and keys
        // match whatever their case.
        var url = new ParsedUrl("https://example.com/a%20b/c/&Name=x&other=2");

        Assert.Equal("https", url.Scheme);
        Assert.Equal(new[] { "example.com", "a b", "c" }, url.Parts);
        Assert.Equal("x", url.GetValue("name"));
        Assert.Equal("2", url.GetValue("OTHER"));
        // An index past the last part gives null rather than throwing.
        Assert.Null(url.GetPart(3));
    }

    [Fact]
    public void AnUnparsableStringHasNoScheme()
    {
        var url = new ParsedUrl("not a url");

        Assert.Null(url.Scheme);
        Assert.Equal(0, url.PartsCount);
    }
}
