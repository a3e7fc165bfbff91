// Test stand-ins for what AppUpdater reads of WPF and of the program's windows (they need WPF):
// WPF's Application with no windows open and the app's dispatcher (tests/ThreadOnDispatcher.cs),
// the main window's flyout and the settings view that the update page is looked for in, and the
// log folder of ConsoleThread (a dispatcher thread).
using System.Collections;

namespace System.Windows
{
    sealed class Application
    {
        public static Application Current { get; } = new Application();
        public IEnumerable Windows => new object[0];
        public TalroNix.OnePassword.TestDispatcher Dispatcher { get; } = new TalroNix.OnePassword.TestDispatcher();
    }
}

namespace TalroNix.OnePassword
{
    sealed class MaxiWindow
    {
        public TestContentPresenter FlyoutContentPresenter { get; }
    }

    sealed class TestContentPresenter
    {
        public object Content { get; }
    }

    sealed class SettingsView
    {
        public TestTabItem AboutTabItem { get; }
    }

    sealed class TestTabItem
    {
        public bool IsSelected { get; }
    }

    static class ConsoleThread
    {
        public static string LogsFolder => System.IO.Path.GetTempPath();
    }
}
