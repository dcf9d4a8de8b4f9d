using System;
using System.Threading;

namespace HeadExtension.Core.Rtp
{
    public interface IThread : IDisposable
    {
        /// <summary>
        /// Runs work over and over on a new thread until the thread is disposed; work is one pass.
        /// </summary>
        void StartRepeating(Action work, string threadName, ThreadPriority priority);
    }
}
