/*
 * Queues posted callbacks and runs them one at a time on whichever thread calls
 * RunOnCurrentThread, in the order they were posted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace HeadExtension.Core.Services
{
    internal sealed class SingleThreadSynchronizationContext : SynchronizationContext
    {
        private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> m_queue = 
            new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            if (d == null)
            {
                throw new ArgumentNullException("d");
            }
            m_queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            throw new NotSupportedException("Synchronously sending is not supported.");
        }

        public void RunOnCurrentThread()
        {
            // Blocks while the queue is empty; the loop ends only after Complete has been called
            // and every queued item has run.
            foreach (var workItem in m_queue.GetConsumingEnumerable())
            {
                workItem.Key(workItem.Value);
            }
        }

        public void Complete()
        {
            // After this, Post throws, because BlockingCollection rejects Add once adding is
            // complete.
            m_queue.CompleteAdding();
        }
    }
}
