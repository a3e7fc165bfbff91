using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
using Xunit;

namespace Security.Tests
{
    public class WorkspaceModelTests
    {
        // The list's order and month names follow the current culture; the tests fix it.
        public WorkspaceModelTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // The item list search, as a window runs it: the filter changes, then the workspace's
        // screen refresh builds the list again through CreateDisplayList, which matches the item's
        // text (its title and its URLs). The list's version moves, so the screen copies it.
        [Fact]
        public void SearchMatchesTitleOrUrl()
        {
            var workspace = new WorkspaceData();
            workspace.Maxi.Items = new[] { Item("Bank", "https://login.foo.com"), Item("Foo Shop"), Item("Mail", "https://mail.bar.org") };
            workspace.Maxi.Refresh();
            var shownVersion = workspace.Maxi.DisplayList.Version;

            workspace.Maxi.ItemFilter = "foo";
            workspace.RefreshScreen("item filter changed");

            Assert.NotEqual(shownVersion, workspace.Maxi.DisplayList.Version);
            Assert.Equal(new[] { "Bank", "Foo Shop" }, workspace.Maxi.DisplayList.OfType<ScreenItem>().Select(x => x.Title));
        }

        // Watchtower's rules loaded: each item's alert is worked out again, and the lists (an open
        // Watchtower list, the link's count) are built from the screen's items once it has copied them.
        [Fact]
        public async Task AlertsShowOnceTheScreenHasCopiedThem()
        {
            var workspace = new WorkspaceData();
            var bank = Item("Bank");
            workspace.Maxi.Items = new[] { bank, Item("Mail") };
            workspace.Maxi.CategoryFilter = "~watchtower";
            workspace.ScreenCopy = () => bank.WatchtowerMessage = new Watchtower.Message(WatchtowerFlags.ChangePassword, "", "");

            await workspace.RefreshItemsAsync("watchtower rules loaded");

            Assert.Equal(new[] { "Bank" }, workspace.Maxi.DisplayList.OfType<ScreenItem>().Select(x => x.Title));
        }

        // The sort by title: groups of the first letter in either case; untitled items form a
        // group of their own.
        [Fact]
        public void SortByTitleGroupsByFirstLetter()
        {
            var items = new[] { Item("beta"), Item("apple"), Item(null), Item("Alpha") };

            var list = WorkspaceData.CreateDisplayList(items, SortBy.Title, null, null, null, null);

            Assert.Equal(new[] { "", null, "A", "Alpha", "apple", "B", "beta" }, Shown(list));
        }

        // The sort by date: newest first in groups of a month; items without a date come last.
        [Fact]
        public void SortByDateGroupsByMonthNewestFirst()
        {
            long At(int month, int day) => new DateTimeOffset(2024, month, day, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
            var items = new[] { Item("jan", createdAt: At(1, 15)), Item("none"), Item("mar 10", createdAt: At(3, 10)), Item("mar 20", createdAt: At(3, 20)) };

            var list = WorkspaceData.CreateDisplayList(items, SortBy.Created, null, null, null, null);

            Assert.Equal(new[] { "Mar 2024", "mar 20", "mar 10", "Jan 2024", "jan", "", "none" }, Shown(list));
        }

        // An item as the workspace builds it from its overview: its text holds the title and URLs.
        static ScreenItem Item(string title, string url = null, long createdAt = 0)
        {
            var overview = new JObject { ["title"] = title };
            if (url != null)
            {
                overview["URLs"] = new JArray(new JObject { ["u"] = url });
            }
            var item = new WorkspaceItem(null, new WorkspaceCategory("001"), title) { AllText = new OverviewRam(overview).GetAllText() };
            return new ScreenItem(item, null) { Title = title, CreatedAt = createdAt };
        }

        static IEnumerable<string> Shown(List<object> list) => list.Select(x => x is ImItemGroup g ? g.Title : ((ScreenItem)x).Title);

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

        // An edit saved through the edit model: the parts write their edits into the JSON, then
        // an empty title takes the category's name, unlabelled URLs get a free label, the first
        // URL becomes the item's url and the username its subtitle. A second Commit saves nothing.
        [Fact]
        public void PartEditIsSavedThroughTheEditModel()
        {
            var overview = JObject.Parse(@"{ ""title"": """", ""URLs"": [ { ""u"": ""https://a.com"" }, { ""u"": ""b.com"", ""l"": ""website"" } ] }");
            var details = JObject.Parse(@"{ ""fields"": [ { ""designation"": ""username"", ""value"": ""joe"" } ] }");
            var item = new WorkspaceItem(null, new WorkspaceCategory("001"), "item");
            var vault = TestVaults.OpenLocal(TestVaults.LocalVaultRow(0, new SymmetricKey("key", "A256GCM", new byte[SymmetricKey.KeySize])));
            var model = new ItemEditModel(new ScreenItem(item, vault.ScreenVault), new ImDecryptedItem(overview, details));
            var tags = new TagsPart(model.OverviewJson, true);
            tags.Tags.Add(new EditableTag(" home ", false));
            model.Parts.Add(tags);

            model.Commit(refreshScreen: false);

            var saved = item.SavedOverview;
            Assert.Equal(new[] { "home" }, saved["tags"].Select(x => (string)x));
            Assert.Equal("Login", (string)saved["title"]);
            Assert.Equal(new[] { "website 2", "website" }, saved["URLs"].Select(x => (string)x["l"]));
            Assert.Equal("https://a.com", (string)saved["url"]);
            Assert.Equal("joe", (string)saved["ainfo"]);
            Assert.Same(details, item.SavedDetails);

            item.SavedOverview = null;
            model.Commit(refreshScreen: false);
            Assert.Null(item.SavedOverview);
        }

        // The sync merge of a detail: notes of both sides are kept, the older password goes to the
        // history, a field only the other side has is added, and a clashing section value goes to
        // the conflicts section.
        [Fact]
        public void MergedDetailKeepsBothSidesAndSavesTheConflicts()
        {
            var stay = new DetailRam(JObject.Parse(@"{ ""notesPlain"": ""new"",
                ""fields"": [ { ""name"": ""password"", ""designation"": ""password"", ""type"": ""P"", ""value"": ""p2"" } ],
                ""sections"": [ { ""name"": ""s"", ""title"": ""S"", ""fields"": [ { ""k"": ""string"", ""n"": ""pin"", ""t"": ""PIN"", ""v"": ""1"" } ] } ] }"));
            var lose = new DetailRam(JObject.Parse(@"{ ""notesPlain"": ""old"",
                ""fields"": [ { ""name"": ""password"", ""designation"": ""password"", ""type"": ""P"", ""value"": ""p1"" }, { ""name"": ""code"", ""type"": ""T"", ""value"": ""42"" } ],
                ""passwordHistory"": [ { ""value"": ""p0"", ""time"": 50 } ],
                ""sections"": [ { ""name"": ""s"", ""title"": ""S"", ""fields"": [ { ""k"": ""string"", ""n"": ""pin"", ""t"": ""PIN"", ""v"": ""2"" } ] } ] }"));

            stay.Merge(lose, 100);
            var json = stay.Save();

            Assert.Equal("new\n\n===\n\nold", (string)json["notesPlain"]);
            Assert.Equal(new[] { "p2", "42" }, json["fields"].Select(x => (string)x["value"]));
            Assert.Equal(new[] { ("p1", 100L), ("p0", 50L) }, json["passwordHistory"].Select(x => ((string)x["value"], (long)x["time"])));
            Assert.Equal(new[] { "1" }, json["sections"][0]["fields"].Select(x => (string)x["v"]));
            var conflicts = json["sections"].Single(x => (string)x["name"] == "conflicts");
            Assert.Equal(new[] { ("PIN", "2") }, conflicts["fields"].Select(x => ((string)x["t"], (string)x["v"])));
        }
    }
}
