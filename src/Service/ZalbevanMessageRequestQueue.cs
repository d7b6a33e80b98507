/*
 * Runs a request handler through a BackgroundQueue while the calling thread blocks for its result.
 * ProcessRequest wraps request and handler in a PendingRequest, enqueues it and waits on its
 * semaphore; the queue callback runs the handler, stores the result and releases the semaphore.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Threading;

    public class ZalbevanMessageRequestQueue
    {
        private readonly BackgroundQueue<PendingRequest> WorkQueue;

        public ZalbevanMessageRequestQueue()
        {
            this.WorkQueue = new(this.ProcessZalbevanMessageRequestQueueItem, "Message Request");
        }

        public void Start()
        {
            this.WorkQueue.Start();
        }

        public void Stop()
        {
            this.WorkQueue.Stop();
        }

        /// <summary>
        /// Blocks until the callback's Release; the semaphore is disposed only after Wait returns.
        /// </summary>
        public Object ProcessRequest(ZalbevanMessageRequest request, Func<ZalbevanMessageRequest, Object> method)
        {
            using PendingRequest workItem = new(request, method);
            this.WorkQueue.Enqueue(workItem);
            workItem.Wait();

            return workItem.Response;
        }

        private void ProcessZalbevanMessageRequestQueueItem(PendingRequest item)
        {
            try
            {
                item.Response = item.Method(item.Request);
            }
            finally
            {
                // Release sits in finally so a throwing handler still wakes the waiting caller,
                // which then returns a null Response while the exception leaves this callback.
                item.Release();
            }
        }

        private sealed class PendingRequest : IDisposable
        {
            public ZalbevanMessageRequest Request { get; }
            public Func<ZalbevanMessageRequest, Object> Method { get; }

            public Object Response { get; set; }

            /// <summary>
            /// Starts with zero permits, so Wait blocks until the single Release from the
            /// processing callback.
            /// </summary>
            private readonly SemaphoreSlim Semaphore = new(0);

            public PendingRequest(ZalbevanMessageRequest request, Func<ZalbevanMessageRequest, Object> method)
            {
                this.Request = request;
                this.Method = method;
            }

            public void Dispose()
            {
                this.Semaphore.Dispose();
            }

            public void Wait()
            {
                this.Semaphore.Wait();
            }

            public void Release()
            {
                this.Semaphore.Release();
            }
        }
    }
}
