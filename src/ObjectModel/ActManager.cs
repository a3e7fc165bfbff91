/*
 * Runs queued acts one at a time. QueueSync adds an act and, if no drain loop is active, starts
 * ProcessAsync without awaiting it. ProcessAsync dequeues and awaits each act in turn until the
 * queue is empty. Both methods share the IsProcessing flag, which stops a second loop from
 * starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.ObjectModel
{
    internal sealed class ActManager
    {
        private static class EventIds
        {
            public const int Base = 0;
            public const int SyncComplete = Base + 2;
            public const int SyncError = Base + 3;
        }

        private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<ActManager>();

        private readonly Queue<IAct> Acts = new Queue<IAct>();
        private bool IsProcessing;

        public void QueueSync(IAct syncRequest)
        {
            if (syncRequest == null)
            {
                throw new ArgumentNullException(nameof(syncRequest));
            }

            // Check if already queued.
            if (Acts.ToList().OfType<IEquatable<IAct>>().Any(x => x.Equals(syncRequest)))
            {
                // Only queued acts that implement IEquatable<IAct> are compared, so other acts are
                // never treated as duplicates. An act that has been dequeued and is running is no
                // longer in the queue, so an equal act can be queued again.
                return;
            }

            Acts.Enqueue(syncRequest);

            if (!IsProcessing)
            {
                _ = ProcessAsync();
            }
        }

        private async Task ProcessAsync()
        {
            if (IsProcessing)
            {
                return;
            }

            IsProcessing = true;

            try
            {
                while (Acts.Count > 0)
                {
                    // The count is rechecked on each pass, so acts queued while this one is
                    // awaited are run by the same loop.
                    await RunActAsync(Acts.Dequeue());
                }
            }
            finally
            {
                IsProcessing = false;
            }
        }

        private async Task RunActAsync(IAct syncRequest)
        {
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                await syncRequest.RunAsync();

                Logger.LogInformation(EventIds.SyncComplete, "Sync {tag} is complete ({ms} ms).", syncRequest.Tag, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so one failing act does not stop the rest
                // of the queue.
                Logger.LogError(EventIds.SyncError, ex, "Sync {tag} is failed ({ms} ms).", syncRequest.Tag, sw.ElapsedMilliseconds);
            }
        }
    }
}
