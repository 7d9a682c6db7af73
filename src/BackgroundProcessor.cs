/*
 * Runs queued actions one at a time, in the order they were queued, on a single background thread
 * that the constructor starts. QueueAction adds to a locked queue and signals the event. The
 * thread empties the queue and, once it is empty, sleeps until signalled or until 2 seconds pass.
 * Dispose sets a flag and wakes the thread so the loop ends, and actions still queued are then not
 * run.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace FileLogLib
{
    internal class BackgroundProcessor : IDisposable
    {
        private Thread thread;
        private AutoResetEvent resetEvent = new AutoResetEvent(false);
        private Queue<Action> queue = new Queue<Action>();
        private bool isDisposed;

        public BackgroundProcessor()
        {
            thread = new Thread(ProcessQueue);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            isDisposed = true;
            resetEvent.Set();
        }

        public void QueueAction(Action action)
        {
            lock (queue)
            {
                queue.Enqueue(action);
            }

            resetEvent.Set();
        }

        private void ProcessQueue()
        {
            while (!isDisposed)
            {
                Action item = GetNextQueuedItem();

                if (item != null)
                {
                    // The action runs outside the lock, so QueueAction callers aren't held up
                    // while it executes.
                    item();
                }
                else
                {
                    resetEvent.WaitOne(2000);
                }
            }
        }

        private Action GetNextQueuedItem()
        {
            lock (queue)
            {
                if (queue.Count > 0)
                {
                    return queue.Dequeue();
                }
            }

            return null;
        }
    }
}
