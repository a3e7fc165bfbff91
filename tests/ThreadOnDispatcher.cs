// Test stand-in for the program's ThreadOnDispatcher, whose thread runs a WPF Dispatcher (not on
// net10.0): the delegates run one at a time, in the order given, as on the dispatcher thread.
// Only what DatabaseThread reads: Dispatcher.InvokeAsync(...).Task and DispatcherPriority.
using System;
using System.Threading.Tasks;

namespace System.Windows.Threading
{
    enum DispatcherPriority { Background, Normal, ApplicationIdle }
}

// WorkspaceAccount names the WPF controls and input, and the app's dispatcher (tests/Application.cs).
namespace System.Windows.Controls { }
namespace System.Windows.Input { }

namespace TalroNix.OnePassword
{
    using System.Windows.Threading;

    class ThreadOnDispatcher
    {
        public ThreadOnDispatcher(string threadName) { }
        public TestDispatcher Dispatcher { get; } = new TestDispatcher();
    }

    sealed class TestDispatcher
    {
        readonly TaskFactory Queue = new TaskFactory(new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler);
        public TestOperation<T> InvokeAsync<T>(Func<T> callback, DispatcherPriority priority = DispatcherPriority.Normal) => new TestOperation<T> { Task = Queue.StartNew(callback) };
        public Task InvokeAsync(Action callback, DispatcherPriority priority = DispatcherPriority.Normal) => Queue.StartNew(callback);
        public Task BeginInvoke(Action callback) => Queue.StartNew(callback);
    }

    sealed class TestOperation<T>
    {
        public Task<T> Task { get; set; }
    }
}
