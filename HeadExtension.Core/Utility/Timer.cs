/*
 * One-shot timer that invokes a callback once after a delay on the given scheduler, or the default
 * one; cancelling or disposing it before then suppresses the callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace HeadExtension.Core.Utility
{
    public sealed class Timer : CancellationTokenSource
    {
        public Timer(TaskScheduler scheduler, System.Action callback, int milliseconds)
        {
            Task.Delay(milliseconds, Token).ContinueWith((t, s) =>
                {
                    // Re-checked because cancellation can arrive after the delay finished but
                    // before this continuation ran, which NotOnCanceled does not cover.
                    if (!IsCancellationRequested)
                    {
                        ((System.Action)s).Invoke();
                    }
                }, callback,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.NotOnFaulted, scheduler);
        }

        public Timer(System.Action callback, int milliseconds) : this(TaskScheduler.Default, callback, milliseconds)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Cancel();
            }
            base.Dispose(disposing);
        }
    }
}
