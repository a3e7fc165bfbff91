/*
 * Collects requests on a thread-safe queue and hands them to the subclass in batches. Enqueue adds
 * one request and calls the base class's Require; each ExecuteAsync run then drains whatever is
 * queued at that moment and passes it to Process in a single call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace TalroNix.OnePassword {
    internal abstract class RequestProcessor<REQUEST> : BackgroundThread {
        readonly ConcurrentQueue<REQUEST> Queue = new ConcurrentQueue<REQUEST>();

        protected abstract void Process(IEnumerable<REQUEST> requests);

        public T Enqueue<T>(T request) where T : REQUEST {
            Queue.Enqueue(request);
            Require();
            return request;
        }

        protected override async Task ExecuteAsync() {
            var queueSnapshot = new List<REQUEST>();
            // Requests enqueued while this loop runs may join this batch or wait for the next run.
            while(Queue.TryDequeue(out REQUEST request))
                queueSnapshot.Add(request);

            // We can be required even when we have nothing to do
            if(queueSnapshot.Count != 0)
                Process(queueSnapshot);

            await Task.Yield();
        }
    }
}
