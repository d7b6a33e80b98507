/*
 * Lets callers hand a request and its handler to a BackgroundQueue worker and block until the
 * handler has run. ProcessRequest wraps both in a QueueItem, enqueues it and waits on the item's
 * semaphore; the worker stores the handler's result or captured exception and then releases it.
 * The caller then rethrows that exception or returns the result.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Runtime.ExceptionServices;
    using System.Threading;

    public class ZalbevanMessageRequestQueue
    {
        private readonly BackgroundQueue<QueueItem> _zalbevanMessageRequestQueue;

        public ZalbevanMessageRequestQueue()
        {
            this._zalbevanMessageRequestQueue = new BackgroundQueue<QueueItem>(this.ProcessZalbevanMessageRequestQueueItem, "Zalbevan message request queue");
        }

        public void Start()
        {
            this._zalbevanMessageRequestQueue.Start();
        }

        public void Stop()
        {
            this._zalbevanMessageRequestQueue.Stop();
        }

        public Object ProcessRequest(ZalbevanMessageRequest request, Func<ZalbevanMessageRequest, Object> method)
        {
            // The semaphore starts at zero, so Wait blocks until the worker calls Release; Wait
            // has no timeout, so the caller stays blocked until the item is processed. Disposal
            // happens only after the wait, when the worker has already released.
            using (var queueItem = new QueueItem(request, method))
            {
                this._zalbevanMessageRequestQueue.Enqueue(queueItem);
                queueItem.Wait();
                // ExceptionDispatchInfo.Throw rethrows the handler's exception with its original
                // stack trace.
                queueItem.Error?.Throw();
                return queueItem.Response;
            }
        }

        private void ProcessZalbevanMessageRequestQueueItem(QueueItem item)
        {
            // If the method throws, the exception is handed to the caller waiting in
            // ProcessRequest, and Release is always reached.
            try
            {
                item.Response = item.Method(item.Request);
            }
            catch (Exception ex)
            {
                item.Error = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                item.Release();
            }
        }

        private sealed class QueueItem : IDisposable
        {
            private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(0);

            public ZalbevanMessageRequest Request { get; }

            public Func<ZalbevanMessageRequest, Object> Method { get; }

            public Object Response { get; set; }

            public ExceptionDispatchInfo Error { get; set; }

            public QueueItem(ZalbevanMessageRequest request, Func<ZalbevanMessageRequest, Object> method)
            {
                this.Request = request;
                this.Method = method;
            }

            public void Dispose()
            {
                this._semaphoreSlim.Dispose();
            }

            public void Wait()
            {
                this._semaphoreSlim.Wait();
            }

            public void Release()
            {
                this._semaphoreSlim.Release();
            }
        }
    }
}
