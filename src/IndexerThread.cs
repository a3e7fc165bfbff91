/*
 * Gathers items and their encrypted details on a concurrent queue from any thread, and on each
 * background run indexes them in parallel. It then refreshes the workspace screen and adds the
 * item count and elapsed time to the workspace counters. ExecuteAsync works only on what it drains
 * from the queue at the start of the run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    internal sealed class IndexerThread : BackgroundThread
    {
        private readonly ConcurrentQueue<Request> Queue = new ConcurrentQueue<Request>();

        public void QueueToIndex(WorkspaceItem item, byte[] encryptedDetails)
        {
            Queue.Enqueue(new Request { Item = item, EncryptedDetails = encryptedDetails });
        }

        protected override async Task ExecuteAsync()
        {
            // conserve requests that are enqueued while indexing is in progress
            var queueSnapshot = new List<Request>();

            while (true)
            {
                if (!Queue.TryDequeue(out var request))
                {
                    break;
                }

                // A later request for the same item id replaces the earlier one in place, so each
                // item is indexed at most once per run with its newest details, e.g. queued A1, B,
                // A2 becomes A2, B.
                int i = queueSnapshot.FindIndex(x => x.Item.ItemId == request.Item.ItemId);
                if (i < 0)
                {
                    queueSnapshot.Add(request);
                }
                else
                {
                    queueSnapshot[i] = request;
                }
            }

            // With nothing queued, the run returns without refreshing the screen or touching the
            // counters.
            if (queueSnapshot.Count == 0)
            {
                return;
            }

            // Timing covers only the parallel indexing; the refresh and both counters still run
            // after an early bail-out.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                Parallel.ForEach(queueSnapshot, request => request.Item.SlowIndex(request.EncryptedDetails));
            }
            catch (ObjectDisposedException)
            {
                // the workspace can be locked while indexing is still in progress. In that case, just bail out.
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is ObjectDisposedException))
            {
                // the parallel loop wraps the same lock-time exception; bail out as above.
            }

            WorkspaceData ws = App.Current.Workspace;
            await ws.RefreshScreenAsync();

            ws.ItemIndexCount.Increment(queueSnapshot.Count);
            ws.ItemIndexTime.Increment(sw.ElapsedMilliseconds);
        }

        private struct Request
        {
            public WorkspaceItem Item;
            public byte[] EncryptedDetails;
        }
    }
}
