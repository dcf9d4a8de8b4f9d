/*
 * Runs an asynchronous function on a dedicated thread whose synchronization context keeps the
 * function's continuations on that thread. Start blocks until the function has returned its task,
 * then returns it; when that task finishes, the context is completed and the thread's loop ends.
 * Post queues extra actions onto the same thread and reports each outcome as a task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    public class AsyncThread : IAsyncThread
    {
        private readonly Thread _thread;
        private SingleThreadSynchronizationContext _synchronizationContext;
        private Func<Task> _work = () => Task.CompletedTask;
        private Task _task = Task.CompletedTask;
        /// <summary>
        /// Signalled by Run once _task holds the real task, so Start never returns the placeholder
        /// completed task.
        /// </summary>
        private ManualResetEvent _waitForTaskToStart = new ManualResetEvent(false);

        public AsyncThread()
        {
            _thread = new Thread(() => Run());
        }

        /// <summary>
        /// Callable once per instance, since the underlying Thread can be started only once.
        /// </summary>
        public Task Start(Func<CancellationToken, Task> func, String threadName, ThreadPriority priority, CancellationToken cancellationToken)
        {
            _work = () => func(cancellationToken);
            _thread.Name = threadName;
            _thread.Priority = priority;
            _thread.Start();
            _waitForTaskToStart.WaitOne();
            return _task;
        }

        private void Run()
        {
            _synchronizationContext = new SingleThreadSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_synchronizationContext);
            _task = _work();
            _waitForTaskToStart.Set();
            // Scheduled on the default scheduler so the completion does not depend on this thread,
            // which is busy in the loop below.
            _task.ContinueWith(_ => _synchronizationContext.Complete(), TaskScheduler.Default);
            _synchronizationContext.RunOnCurrentThread();
        }

        public Task Post(Action action)
        {
            if (_synchronizationContext == null)
            {
                throw new InvalidOperationException("You must call Start on AsyncThread before calling Post");
            }

            var tcs = new TaskCompletionSource<Boolean>();
            _synchronizationContext.Post(delegate(object state)
                                       {
                                           try
                                           {
                                               action();
                                               tcs.SetResult(true);
                                           }
                                           catch (Exception e)
                                           {
                                               tcs.SetException(e);
                                           }
                                       },
                                       this);
            return tcs.Task;
        }
    }
}
