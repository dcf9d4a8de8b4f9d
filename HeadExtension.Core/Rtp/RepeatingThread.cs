using System;
using System.Threading;

namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// IThread on a background thread. The loop ends when the thread is disposed or when the work
    /// throws (the RTP workers log before they rethrow).
    /// </summary>
    public class RepeatingThread : IThread
    {
        private volatile bool _disposed;

        public void StartRepeating(Action work, string threadName, ThreadPriority priority)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    while (!_disposed)
                    {
                        work();
                    }
                }
                catch (Exception)
                {
                }
            })
            {
                Name = threadName,
                Priority = priority,
                IsBackground = true,
            };
            thread.Start();
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
