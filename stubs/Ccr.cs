// Stand-in for Microsoft.Ccr.Core (the CCR of Microsoft Robotics Developer Studio 4): ports that
// queue messages and handlers that run on the caller's thread once a message is there.
using System;
using System.Collections.Generic;

namespace Microsoft.Ccr.Core
{
    public class Port<T>
    {
        private readonly Queue<T> _items = new Queue<T>();
        private Action<T> _receiver;

        public void Post(T item)
        {
            Action<T> receiver;
            lock (_items)
            {
                receiver = _receiver;
                _receiver = null;
                if (receiver == null) _items.Enqueue(item);
            }
            // The waiting handler runs synchronously on the posting thread, whereas a CCR port
            // hands it to a dispatcher thread.
            if (receiver != null) receiver(item);
        }

        public bool Test(out T item)
        {
            lock (_items)
            {
                if (_items.Count > 0)
                {
                    item = _items.Dequeue();
                    return true;
                }
            }
            item = default(T);
            return false;
        }

        /// <summary>Runs the handler once, on the next message or at once if one is queued.</summary>
        internal void ReceiveOnce(Action<T> handler)
        {
            T item;
            lock (_items)
            {
                if (_items.Count == 0)
                {
                    _receiver = handler;
                    return;
                }
                item = _items.Dequeue();
            }
            handler(item);
        }
    }

    public class PortSet<T0, T1>
    {
        internal readonly Port<T0> P0 = new Port<T0>();
        internal readonly Port<T1> P1 = new Port<T1>();

        public void Post(T0 item) { P0.Post(item); }
        public void Post(T1 item) { P1.Post(item); }
    }

    /// <summary>Runs the handler of whichever port gets a message first, once.</summary>
    public class Choice
    {
        internal Action Arm;
    }

    public static class Arbiter
    {
        public static Choice Choice<T0, T1>(PortSet<T0, T1> ports, Action<T0> handler0, Action<T1> handler1)
        {
            object gate = new object();
            bool done = false;
            Func<bool> first = () => { lock (gate) { bool was = done; done = true; return !was; } };
            return new Choice
            {
                Arm = () =>
                {
                    ports.P0.ReceiveOnce(m => { if (first()) handler0(m); });
                    ports.P1.ReceiveOnce(m => { if (first()) handler1(m); });
                }
            };
        }

        /// <summary>
        /// The queue argument is ignored, and each choice is armed at once on the calling thread,
        /// whereas the CCR schedules its handlers as tasks on that queue's dispatcher threads.
        /// </summary>
        public static void Activate(DispatcherQueue queue, params Choice[] tasks)
        {
            foreach (Choice task in tasks) task.Arm();
        }
    }

    public class Dispatcher : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class DispatcherQueue : IDisposable
    {
        public DispatcherQueue(string name, Dispatcher dispatcher)
        {
        }

        public void Dispose()
        {
        }
    }
}
