// Test stand-in for the half of WorkspaceData that needs WPF (WorkspaceData.cs copies the workspace
// to the screen on WPF's dispatcher) and for the windows' models that it holds (WorkspaceMaxi and
// WorkspaceMini read the screen's items): only what RefreshScreen, in the linked half, calls. A
// window's list is built as theirs is, through CreateDisplayList with the window's item filter.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    partial class WorkspaceData
    {
        public TestWindow Maxi { get; } = new TestWindow();
        public TestWindow Mini { get; } = new TestWindow();
        // The screen's copy of the workspace's items, which the program makes on WPF's dispatcher.
        public System.Action ScreenCopy = () => { };
        public Task RefreshScreenAsync() { ScreenCopy(); return Task.CompletedTask; }

        // What WorkspaceAccount reads: the database, the sign-in counters and the accounts. The
        // background work (a sync, an avatar) is kept for a test to run; the refresh from the
        // database is not run here.
        public Database Database { get; } = new Database();
        public TestCounter AuthSucceeded { get; } = new TestCounter();
        public TestCounter AuthFailed { get; } = new TestCounter();
        public TestCounter AuthTime { get; } = new TestCounter();
        public List<WorkspaceAccount> Accounts { get; } = new List<WorkspaceAccount>();
        public WorkspaceData Screen => this;
        public ScreenItem TryGetItem(long itemId) => null;
        public System.Func<Task> SlowWork;
        public void RunSlow(System.Func<Task> work) => SlowWork = work;
        public void ScheduleRefreshFromDatabase(string reason) { }
    }

    sealed class TestWindow
    {
        public IEnumerable<ScreenItem> Items = new ScreenItem[0];
        public string CategoryFilter, ItemFilter = "";
        public VersionedList<object> DisplayList { get; } = new VersionedList<object>();
        public void Refresh() => DisplayList.ReplaceWhenDifferent(WorkspaceData.CreateDisplayList(Items, SortBy.Title, CategoryFilter, ItemFilter, null, DisplayList));
        public void RefreshItemList() => Refresh();

        // Where a vault's new item opens for editing.
        public object Details { get; set; }
        public void SaveUnfinishedEdit() { }
        public bool MustRefreshDetails;
        public TestWindow ItemList => this;
    }
}
