/*
 * Runs ExecuteAsync on its own background thread each time Require is called. Requests that arrive
 * before or during a run are counted and signal the auto-reset event, so any number of them leads
 * to just one more run.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TalroNix.OnePassword;

internal abstract class BackgroundThread
{
	readonly AutoResetEvent SyncRequestedEvent = new AutoResetEvent(false);
	readonly Thread Thread;
	int SyncRequired;

	public BackgroundThread()
	{
		Thread = new Thread(SyncThreadProc) { Name = this.GetType().Name, IsBackground = true };
		Thread.Start();
	}

	public void Require()
	{
		Interlocked.Increment(ref SyncRequired);
		SyncRequestedEvent.Set();
	}

	void SyncThreadProc()
	{
		while (true)
		{
			SyncRequestedEvent.WaitOne();
			// Zeroing the counter before the run means requests made during the run start exactly
			// one further run.
			if (Interlocked.Exchange(ref SyncRequired, 0) > 0)
			{
				try
				{
					ExecuteAsync().GetAwaiter().GetResult();
				}
				catch
				{
					// A failed run must not end the thread; the next Require runs it again.
				}
			}
		}
	}

	protected abstract Task ExecuteAsync();
}
