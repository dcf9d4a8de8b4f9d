/*
 * Bridges callback-based CoAP client and request APIs to tasks. AsyncObserve starts an observation
 * and hands each notification or failure back to the synchronization context of the calling
 * thread. SendAsync attaches handlers to every outcome event of a request, sends it, and returns a
 * task completed by whichever outcome arrives first.
 */
using CoAP;
using System;
using System.Threading;
using System.Threading.Tasks;
using Garteno.Coap;
using CoapClient = Garteno.Coap.CoapClient;

namespace HeadExtension.Core.Services
{
    public static class AsyncCoapExtensions
    {
        public static Task<CoapObserveRelation> AsyncObserve(this CoapClient client, Action<Response> notify, Action<CoapClient.FailReason> error)
        {
            // The context is captured up front because the callbacks fire later on other threads;
            // without a context there is nowhere to post them, hence the exception.
            var callerContext = SynchronizationContext.Current;
            if (callerContext == null)
            {
                throw new InvalidOperationException("We don't have a caller context");
            }

            return client.ObserveAsync((response) =>
               {
                   if (notify != null)
                   {
                       // The response travels as the Post state argument; a null notify callback
                       // simply drops notifications, and a null error callback drops failures.
                       callerContext.Post((state) => notify(state as Response), response);
                   }

               },
               (failReason) =>
               {
                   if (error != null)
                   {
                       callerContext.Post((state) => error((CoapClient.FailReason)state), failReason);
                   }
               });
        }

        public static async Task<Response> SendAsync(this Request request)
        {
            var taskCompletionSource = new TaskCompletionSource<Response>();
            Response response = null;

            // Handlers are attached before Send so an outcome raised during Send is not missed;
            // the IsCompleted checks let the first outcome win and ignore later ones.
            request.Respond += (sender, args) =>
            {
                response = args.Response;
                if (taskCompletionSource.Task.IsCompleted)
                {
                    return;
                }
                taskCompletionSource.SetResult(response);
            };

            // Cancelled, TimedOut and Rejected complete normally with the last response seen,
            // which is null when none arrived, so callers get null rather than an exception.
            request.Cancelled += (sender, args) =>
            {
                if (taskCompletionSource.Task.IsCompleted)
                {
                    return;
                }
                taskCompletionSource.SetResult(response);
            };

            request.TimedOut += (sender, args) =>
            {
                if (taskCompletionSource.Task.IsCompleted)
                {
                    return;
                }
                taskCompletionSource.SetResult(response);
            };

            request.Rejected += (sender, args) =>
            {
                if (taskCompletionSource.Task.IsCompleted)
                {
                    return;
                }
                taskCompletionSource.SetResult(response);
            };

            request.ExceptionOccured += (sender, exception) =>
            {
                if (taskCompletionSource.Task.IsCompleted)
                {
                    return;
                }
                taskCompletionSource.SetException(exception);
            };

            await request.Send();

            return await taskCompletionSource.Task;
        }
    }
}
