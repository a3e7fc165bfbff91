using System.Linq;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
using Xunit;

namespace Security.Tests
{
    public class WorkspaceModelTests
    {
        // The item list search: every fragment must occur in the item's text (title, URLs, ...).
        [Fact]
        public void SearchMatchesTitleAndUrlOfAnItem()
        {
            var overview = new OverviewRam(JObject.Parse(@"{ ""title"": ""Bank of Foo"", ""URLs"": [ { ""u"": ""https://login.example.com"", ""l"": ""website"" } ] }"));
            var allText = overview.GetAllText();

            Assert.True(new StringMatcher("bank", 50).IsMatching(allText));
            Assert.True(new StringMatcher("bank \"example.com\"", 50).IsMatching(allText));
            Assert.False(new StringMatcher("bank elsewhere", 50).IsMatching(allText));
        }

        // The sync merge of an overview: the newer side wins, the older one fills its gaps and adds
        // its URLs and tags, and keys the overview does not read survive the save.
        [Fact]
        public void MergedOverviewKeepsWinnerAndAddsTheOtherSide()
        {
            var stay = new OverviewRam(JObject.Parse(@"{ ""title"": ""New"", ""URLs"": [ { ""u"": ""a.com"", ""l"": ""website"" } ], ""tags"": [ ""x"" ], ""icons"": { ""detail"": { ""fileId"": ""f"" } } }"));
            var lose = new OverviewRam(JObject.Parse(@"{ ""title"": ""Old"", ""ainfo"": ""ann"", ""URLs"": [ { ""u"": ""a.com"", ""l"": ""website"" }, { ""u"": ""b.com"", ""l"": ""other"" } ], ""tags"": [ ""x"", ""y"" ], ""scope"": ""Never"", ""autosubmit"": ""always"" }"));

            stay.Merge(lose);
            var json = stay.Save(null);

            Assert.Equal("New", (string)json["title"]);
            Assert.Equal("ann", (string)json["ainfo"]);
            Assert.Equal(new[] { "a.com", "b.com" }, json["URLs"].Select(x => (string)x["u"]));
            Assert.Equal(new[] { "x", "y" }, json["tags"].Select(x => (string)x));
            Assert.Equal("Never", (string)json["scope"]);
            Assert.Equal("always", (string)json["autosubmit"]);
            Assert.Equal("f", (string)json["icons"]["detail"]["fileId"]);
        }

        // The screen copies a workspace list only when its version moved: replacing it with equal
        // items keeps the version, a change moves it.
        [Fact]
        public void ListVersionMovesOnlyWhenTheItemsChange()
        {
            var list = new VersionedList<ItemUrl>();
            list.ReplaceWhenDifferent(new[] { new ItemUrl { Url = "a.com" } });
            var shown = new VersionedReadOnlyList<ItemUrl>(list);

            list.ReplaceWhenDifferent(new[] { new ItemUrl { Url = "a.com" } });
            Assert.Equal(shown.Version, list.Version);

            list.ReplaceWhenDifferent(new[] { new ItemUrl { Url = "b.com" } });
            Assert.NotEqual(shown.Version, list.Version);
            Assert.Equal("a.com", shown.Single().Url);
        }
    }
}
