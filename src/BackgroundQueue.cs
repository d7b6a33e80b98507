/*
 * A queue whose items one background thread hands to an action, one at a time and in the order
 * they were queued.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    public class BackgroundQueue<T>
    {
        private readonly Action<T> _action;

        private readonly String _name;

        private BlockingCollection<T> _items = new BlockingCollection<T>();

        private Thread _thread;

        public BackgroundQueue(Action<T> action, String name)
        {
            this._action = action.CheckNullArgument(nameof(action));
            this._name = name;
        }

        /// <summary>Starts the worker; items queued before are handled first.</summary>
        public void Start()
        {
            if (this._thread != null)
            {
                return;
            }

            if (this._items.IsAddingCompleted)
            {
                this._items = new BlockingCollection<T>();
            }

            var items = this._items;
            this._thread = new Thread(() =>
            {
                foreach (var item in items.GetConsumingEnumerable())
                {
                    try
                    {
                        this._action(item);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, $"Background queue '{this._name}': item failed");
                    }
                }
            })
            { IsBackground = true, Name = this._name };
            this._thread.Start();
        }

        /// <summary>Takes no more items and waits until the worker has handled those already queued.</summary>
        public void Stop()
        {
            this._items.CompleteAdding();
            this._thread?.Join();
            this._thread = null;
        }

        public void Enqueue(T item) => this._items.Add(item);
    }
}
