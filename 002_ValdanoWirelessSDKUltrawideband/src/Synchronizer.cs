/*
 * Gives other threads one worker thread that runs delegates in the order they were queued.
 * BeginInvoke adds a WorkItem to the queue under its lock and wakes the worker. ThreadProc takes
 * items one at a time and runs them outside the lock. EndInvoke blocks on the item's event, then
 * returns the result or rethrows the error. Invoke does both steps, and Dispose closes the queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using Valdano.Utility.Log;

namespace Valdano.Wireless.SDK.Ultrawideband
{
    /// <summary>
    /// Runs delegates one at a time on a thread of its own that lives until Dispose. Registry
    /// change notifications are bound to the thread that asked for them, so RegistryWatcher asks
    /// for them through this object.
    /// </summary>
    internal class Synchronizer : ISynchronizeInvoke, IDisposable
    {
        /// <summary>
        /// The queue doubles as the lock and the Monitor signal object, and it guards _stopping
        /// too.
        /// </summary>
        private readonly Queue<WorkItem> _queue = new Queue<WorkItem>();
        private readonly Thread _thread;
        private bool _stopping;

        public Synchronizer()
        {
            _thread = new Thread(ThreadProc);
            _thread.Name = "Synchronizer";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public bool InvokeRequired
        {
            get { return Thread.CurrentThread != _thread; }
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            WorkItem item = new WorkItem(method, args);
            lock (_queue)
            {
                if (_stopping)
                {
                    throw new ObjectDisposedException("Synchronizer");
                }
                _queue.Enqueue(item);
                // Wakes the worker if it is waiting in ThreadProc; the single worker is the only
                // thread that waits on this object.
                Monitor.Pulse(_queue);
            }
            return item;
        }

        public object EndInvoke(IAsyncResult result)
        {
            WorkItem item = (WorkItem)result;
            // Run sets the event only after Result or Error is stored, so reading them after the
            // wait sees the final values.
            item.AsyncWaitHandle.WaitOne();
            if (item.Error != null)
            {
                // Error already holds the delegate's own exception, so wrapping it here matches
                // what DynamicInvoke itself would throw.
                throw new TargetInvocationException(item.Error);
            }
            return item.Result;
        }

        /// <summary>
        /// Runs the delegate on the synchronizer thread and waits for it; called on that thread it
        /// runs at once.
        /// </summary>
        public object Invoke(Delegate method, object[] args)
        {
            // On the worker thread, queuing and then waiting would block forever, because the
            // worker is the one that would have to run the item.
            if (!InvokeRequired)
            {
                return method.DynamicInvoke(args);
            }
            return EndInvoke(BeginInvoke(method, args));
        }

        public void Dispose()
        {
            lock (_queue)
            {
                _stopping = true;
                Monitor.Pulse(_queue);
            }
            // Joining from the worker thread itself would never return, so a Dispose made from
            // inside a queued delegate only sets the flag.
            if (InvokeRequired)
            {
                _thread.Join();
            }
        }

        private void ThreadProc()
        {
            while (true)
            {
                WorkItem item;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_stopping)
                    {
                        Monitor.Wait(_queue);
                    }
                    // The loop only ends once the queue is empty, so items queued before Dispose
                    // still run before the thread exits.
                    if (_queue.Count == 0)
                    {
                        return;
                    }
                    item = _queue.Dequeue();
                }
                item.Run();
            }
        }

        /// <summary>
        /// One queued call and, once it ran, its result or the exception it threw.
        /// </summary>
        private class WorkItem : IAsyncResult
        {
            private readonly Delegate _method;
            private readonly object[] _args;
            private readonly ManualResetEvent _done = new ManualResetEvent(false);
            private volatile bool _completed;

            public WorkItem(Delegate method, object[] args)
            {
                _method = method;
                _args = args;
            }

            public object Result { get; private set; }
            public Exception Error { get; private set; }

            public void Run()
            {
                try
                {
                    // Exceptions are caught here so a failing delegate does not end the worker
                    // thread and stop later items.
                    Result = _method.DynamicInvoke(_args);
                }
                catch (TargetInvocationException ex)
                {
                    Error = ex.InnerException;
                    Logging.Add(ex.InnerException);
                }
                catch (Exception ex)
                {
                    Error = ex;
                    Logging.Add(ex);
                }
                _completed = true;
                _done.Set();
            }

            public bool IsCompleted
            {
                get { return _completed; }
            }

            public WaitHandle AsyncWaitHandle
            {
                get { return _done; }
            }

            public object AsyncState
            {
                get { return null; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }
        }
    }
}
