using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
using Xunit;

public class TagsPartTests
{
    [Fact]
    public void ATagAddedAndOneRemovedAreSavedIntoTheOverview()
    {
        var overview = JObject.Parse("{\"tags\":[\"work\",\"bank\"]}");
        var part = new TagsPart(overview, isEditable: true);

        // As the tags view does: a chip deleted, a new one put before the placeholder.
        part.Tags.Remove(part.Tags.First(t => t.Text == "work"));
        // Count - 1 puts the new tag before the last entry, the placeholder; the assertion expects
        // " home " saved as "home", so Save trims it.
        part.Tags.Insert(part.Tags.Count - 1, new EditableTag(" home ", false));
        part.Save();

        Assert.Equal(new[] { "bank", "home" }, overview["tags"].Select(t => (string)t));
    }

    [Fact]
    public void RemovingTheLastTagDropsTheKey()
    {
        var overview = JObject.Parse("{\"tags\":[\"work\"]}");
        var part = new TagsPart(overview, isEditable: true);

        part.Tags.RemoveAt(0);
        part.Save();

        // An emptied list removes the "tags" key rather than leaving an empty array.
        Assert.Null(overview["tags"]);
    }
}

public class MoveFieldTests
{
    static (JArray urls, ObservableCollection<Part> parts) Urls()
    {
        var urls = JArray.Parse("[{\"u\":\"a.com\"},{\"u\":\"b.com\"},{\"u\":\"c.com\"}]");
        var parts = new ObservableCollection<Part>();
        foreach (var url in urls.OfType<JObject>())
            parts.Add(new UrlPart(parts, url));
        return (urls, parts);
    }

    [Fact]
    public void AFieldMovesUpAndDownInTheListAndInTheJson()
    {
        var (urls, parts) = Urls();
        var b = (UrlPart)parts[1];

        // Moving b up swaps it with a both in the parts and in the JSON array, and b takes the
        // focus it was given.
        b.MoveUp(FocusOnLoad.Value);
        Assert.Equal(new[] { "b.com", "a.com", "c.com" }, urls.Select(u => (string)u["u"]));
        Assert.Same(b, parts[0]);
        Assert.Equal(FocusOnLoad.Value, b.FocusOnLoad);

        // From the first place, two moves down take b to index 1 and then 2, giving a, c, b.
        b.MoveDown(FocusOnLoad.Title);
        b.MoveDown(FocusOnLoad.Title);
        Assert.Equal(new[] { "a.com", "c.com", "b.com" }, urls.Select(u => (string)u["u"]));
        Assert.Same(b, parts[2]);
    }

    [Fact]
    public void TheFirstFieldDoesNotMoveUp()
    {
        var (urls, parts) = Urls();

        ((UrlPart)parts[0]).MoveUp(FocusOnLoad.Value);

        // The first field has nothing above it, so the order stays a, b, c.
        Assert.Equal(new[] { "a.com", "b.com", "c.com" }, urls.Select(u => (string)u["u"]));
    }
}

public class SectionFieldPlaceholderTests
{
    [Fact]
    public void AFieldChosenFromThePlusMenuTakesThePlaceholdersPlaceAsItsJsonSays()
    {
        // A new section with its new-field placeholder, as the editor builds them.
        var parts = new ObservableCollection<Part>();
        var sectionPlaceholder = new SectionPlaceholderPart(new PartFactory(true, null), new JObject(), parts);
        parts.Add(sectionPlaceholder);
        var section = sectionPlaceholder.Create("extra");
        // Create put the section before the section placeholder and its field placeholder after
        // the section: parts are now section, field placeholder, section placeholder.
        var placeholder = (SectionFieldPlaceholderPart)parts[1];

        // The JSON that the menu's Date and one-time password entries give.
        var date = placeholder.Create(new JObject { ["k"] = "date", ["n"] = "d", ["t"] = placeholder.Title, ["v"] = "" }, FocusOnLoad.Title);
        // As the assertions show, the kind and name pick the part type: a date kind gives a date
        // field, and concealed with a TOTP_ name gives a one-time password field.
        var totp = placeholder.Create(new JObject { ["k"] = "concealed", ["n"] = "TOTP_t", ["t"] = placeholder.Title, ["v"] = placeholder.ToString() }, FocusOnLoad.Title);

        Assert.IsType<SectionDateFieldPart>(date);
        Assert.Equal("", Assert.IsType<SectionTotpFieldPart>(totp).Password);
        Assert.Equal(FocusOnLoad.Title, totp.FocusOnLoad);
        // Each new field goes in just before the field placeholder, so both placeholders stay
        // last.
        Assert.Equal(new Part[] { section, date, totp, placeholder, sectionPlaceholder }, parts);
        // The fields are written into the section's JSON in the order they were created.
        Assert.Equal(new[] { "d", "TOTP_t" }, section.SectionJson["fields"].Select(f => (string)f["n"]));
    }
}

public class PasswordGeneratorTests
{
    [Fact]
    public void ACharacterPasswordHasTheLengthAndOnlyTheChosenCharacters()
    {
        var password = PasswordGenerator.GenerateCharPassword(useDigits: true, useSymbols: false, useAmbiguous: false, length: 64);

        Assert.Equal(64, password.Length);
        // Letters and digits less the ambiguous ones: with the default settings, 52 + 10 - 5 = 57
        // characters.
        var allowed = (The.Settings.PasswordGeneratorCharChars + The.Settings.PasswordGeneratorCharDigits)
            .Except(The.Settings.PasswordGeneratorCharAmbiguous);
        Assert.All(password, c => Assert.Contains(c, allowed));
    }

    [Fact]
    public async Task AWordPasswordJoinsWordsFromTheWordList()
    {
        var password = await PasswordGenerator.GenerateWordPasswordAsync(4, "-");

        var words = ReadWordList();
        var parts = password.Split('-');
        Assert.Equal(4, parts.Length);
        Assert.All(parts, word => Assert.Contains(word, words));
    }

    static string[] ReadWordList()
    {
        using var stream = typeof(CoreResources).Assembly.GetManifestResourceStream("TalroNix.OnePassword.Resources.AgileWords.txt");
        using var reader = new StreamReader(stream);
        // Empty entries are dropped, so a trailing newline adds no empty word.
        return reader.ReadToEnd().Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
    }
}

public class PasswordStrengthTests
{
    [Fact]
    public async Task ACommonPasswordIsTerribleWhateverItsCaseAndALongMixedOneIsNot()
    {
        await The.CommonPasswords.LoadAsync();
        var provider = new PasswordStrengthProvider();

        // The spaces and mixed case still match the common list: quality 1, "Terrible".
        var common = provider.Estimate(" PassWord ");
        Assert.Equal(1, common.Quality);
        Assert.Equal("Terrible", common.Text);

        var strong = provider.Estimate("correct-Horse-battery-7");
        Assert.True(strong.Quality > 60);
    }
}

public class WatchtowerTests
{
    [Fact]
    public async Task TheCsvIsParsedAndMatchedToAnItemsDomain()
    {
        // "bad row" has too few fields; the update must skip it and still parse the others, and
        // "Avoid.example" is found below as "avoid.example", so domains match whatever their case.
        The.Database.Watchtower = new FileRow
        {
            Content = Encoding.UTF8.GetBytes("Avoid.example,x,1,100\r\nchange.example,x,2,500\r\nbad row\r\n"),
            UpdatedAt = 1000,
        };
        var watchtower = new Watchtower();

        // The update reads the row that The.Database serves, so nothing is downloaded.
        await watchtower.UpdateAsync(null);

        // Updated at 0, change.example alone would give ChangePassword, so with both domains the
        // Avoid flag is the one reported.
        var avoid = watchtower.GetMessage(0, new[] { "change.example", "avoid.example" });
        Assert.Equal(WatchtowerFlags.Avoid, avoid.Flag);
        Assert.Contains("avoid.example", avoid.Url);

        // The item changed before the breach: change the password; after it: nothing to say.
        Assert.Equal(WatchtowerFlags.ChangePassword, watchtower.GetMessage(400, new[] { "change.example" }).Flag);
        Assert.Null(watchtower.GetMessage(600, new[] { "change.example" }));
        Assert.Null(watchtower.GetMessage(0, new[] { "other.example" }));
    }
}
