// Stands in for Xamarin.Essentials.MainThread: work posted to the host's UI thread (its SynchronizationContext), or
// run at once when already on it.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        /// <summary>
        /// IsMainThread is private in this stub, while Xamarin.Essentials exposes
        /// MainThread.IsMainThread publicly.
        /// </summary>
        private static bool IsMainThread => Thread.CurrentThread == HostEnvironment.MainThread;

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
        {
            return InvokeOnMainThreadAsync(async () =>
            {
                await funcTask();
                return true;
            });
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (IsMainThread)
            {
                return funcTask();
            }

            var completion = new TaskCompletionSource<T>();
            HostEnvironment.MainThreadContext.Post(async _ =>
            {
                try
                {
                    completion.SetResult(await funcTask());
                }
                catch (Exception e)
                {
                    completion.SetException(e);
                }
            }, null);
            return completion.Task;
        }
    }
}
