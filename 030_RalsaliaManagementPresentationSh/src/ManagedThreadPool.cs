using System;
using System.Collections.Generic;
using System.Threading;
using Ralsalia.Common.DataStructures;

namespace Ralsalia.Management.PresentationShell
{
    /// <summary>
    /// A naive implementation of a thread pool that dequeues actions in the order they were enqueued.
    /// This pool has a fixed number of threads
    /// </summary>
    public class ManagedThreadPool
    {


        public bool IsAlive 
        { get; private set; }

        private readonly List<Thread> threads = new List<Thread>();
        private readonly List<ThreadLoop> threadLoops = new List<ThreadLoop>();
        /// <summary>
        /// Capacity int.MaxValue makes Enqueue effectively never block.
        /// </summary>
        private readonly BlockingQueue<Action> queue = new BlockingQueue<Action>(int.MaxValue);

        public ManagedThreadPool(int capacity )
        {
            // Threads are created here but only run after Start; queued work waits until then.
            IsAlive = true;
            threads = new List<Thread>();
            for (int i = 0; i < capacity; i++)
            {
                var threadLoop = new ThreadLoop(queue);
                var thread = new Thread(threadLoop.Run){IsBackground = true};
                threads.Add(thread);
                threadLoops.Add(threadLoop);
            }
        }

        public void Start()
        {
            foreach (var thread in threads)
            {
                thread.Start();
            }
        }

        /// <summary>
        /// Not a drain. Queued tasks may still run, and a worker may exit between tasks leaving
        /// later ones unrun.
        /// </summary>
        public void Stop()
        {
            IsAlive = false;
            // just stop threads that are waiting for work
            foreach (var threadloop in threadLoops)
            {
                threadloop.ShouldStop = true;
                // Hack!
                // the thread might be dequeing and then stuck on the queue but without any timeout, 
                // we unblock him with an empty action
                queue.Enqueue(NullAction);
            }
        }

        private static void NullAction()
        {
        } 

        public void Enqueue(Action action)
        {
            // Once stopped the pool cannot be reused; Enqueue throws and Executer logs that.
            if (!IsAlive)
                throw new InvalidOperationException("Managed thread pool is dead.");

            queue.Enqueue(action);
        }

        private class ThreadLoop
        {
            private readonly BlockingQueue<Action> queue;
            private volatile bool shouldStop;

            public bool ShouldStop
            {
                private get { return shouldStop; }
                set { shouldStop = value; }
            }

            public ThreadLoop(BlockingQueue<Action> queue)
            {
                this.queue = queue;
            }

            public void Run()
            {
                while (!ShouldStop)
                {
                    // may block
                    bool wasAsked;
                    var nextAction = queue.Dequeue(out wasAsked);
                    
                    try
                    {
                        // Exceptions from tasks are swallowed so one failing task cannot kill its
                        // worker thread.
                        nextAction();
                    }
                    catch (Exception)
                    {
                        // Ignore;
                    }
                }
            }
        }
    }
}
