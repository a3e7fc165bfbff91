/*
 * Starts a named background thread that runs a WPF dispatcher loop, so work can be queued to that
 * thread through Dispatcher.
 */
using System.Threading;
using System.Windows.Threading;

namespace TalroNix.OnePassword
{
    internal class ThreadOnDispatcher
    {
        public Dispatcher Dispatcher { get; private set; }

        public ThreadOnDispatcher(string threadName)
        {
            var threadStartedEvent = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                Dispatcher = Dispatcher.CurrentDispatcher;
                threadStartedEvent.Set();
                Dispatcher.Run();
            })
            {
                Name = threadName,
                IsBackground = true
            };
            thread.Start();
            // Blocks until the new thread has set Dispatcher, so the property is never null after
            // construction. The event is set before Run because Run does not return while the loop
            // is active.
            threadStartedEvent.WaitOne();
        }
    }
}
