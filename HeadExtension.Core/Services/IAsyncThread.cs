/*
 * Start runs a cancellable async function under a thread name and priority; Post hands over single
 * actions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    public interface IAsyncThread
    {
        Task Start(Func<CancellationToken, Task> func, string threadName, ThreadPriority priority, CancellationToken cancellationToken);

        Task Post(Action action);
    }
}
