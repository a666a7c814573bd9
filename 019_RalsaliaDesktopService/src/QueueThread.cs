/*
 * Runs queued actions one at a time on a single background thread. SafeQueue is a lock-and-Monitor
 * queue: its Dequeue blocks until an item arrives or Abort pulses it. QueueThread creates one
 * action queue and starts its worker thread in the constructor. The worker then loops, dequeuing
 * and running actions, until done is set. Abort(graceful) sets done and pushes a no-op so the
 * blocked worker wakes, and it joins the thread only when graceful is true.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
	public class SafeQueue<T> : ISafeQueue<T> where T : class
	{
		private readonly object listLock = new object();
		private readonly System.Collections.Generic.Queue<T> queue = new System.Collections.Generic.Queue<T>();

		public void Enqueue(T obj)
		{
			lock (listLock)
			{
				queue.Enqueue(obj);
				Monitor.Pulse(listLock);
			}
		}

		/// <summary>
		/// Waits at most once. If the pulse came from Abort while nothing was queued, it returns
		/// null (default(T)) instead of waiting again, and callers must treat null as no work.
		/// </summary>
		public T Dequeue()
		{
			lock (listLock)
			{
				if (queue.Count == 0)
				{
					Monitor.Wait(listLock);
				}

				if (queue.Count == 0)
				{
					return default(T);
				}
				return queue.Dequeue();
			}
		}

		public void Abort()
		{
			lock (listLock)
			{
				Monitor.Pulse(listLock);
			}
		}
	}

	public class QueueThread : IQueueThread
	{
		private readonly ILogger logger = LogFactory.GetLogger(typeof (QueueThread));

		private IThread thread;
		/// <summary>
		/// Marked volatile because Abort writes it on the caller's thread while the worker thread
		/// reads it after each action.
		/// </summary>
		private volatile bool done;
		private ISafeQueue<Action> operationQueue;

		public QueueThread()
		{
			done = false;
			operationQueue = T.Self.CreateActionQueue();
			StartThread();
		}

		public void EnqueueAction(Action action)
		{
			logger.InfoFormat("Enqueue Action: <{0}>", action.Method.Name);
			operationQueue.Enqueue(action);
		}

		public void ThreadLoop()
		{
			try
			{
				logger.DebugFormat("Starting thread loop");
				do
				{
					LoopOnce();
				} while (ShouldContinueLooping());
				logger.DebugFormat("ThreadLoop completed");
			}
			catch (Win32Exception e)
			{
				if (T.Self.GetLastWin32Error() == 1115) // ERROR_SHUTDOWN_IN_PROGRESS
				{
					return; // This is a graceful exit, so let's not do the MalfunctionExit
				}
				T.Self.MalfunctionExit(e.ToString());
			}
			catch (QuitEventException)
			{
				logger.DebugFormat("QuitEvent");
			}
			catch (Exception e)
			{
				T.Self.MalfunctionExit(e.ToString());
			}
		}

		public void Abort(bool graceful)
		{
			logger.DebugFormat("Abort {0}", graceful);
			done = true;
			// The empty delegate wakes a worker blocked in Dequeue and gives it one last pass,
			// after which ShouldContinueLooping sees done and the loop ends.
			operationQueue.Enqueue(delegate { });
			operationQueue.Abort();
			if (graceful)
			{
				thread.Join();
			}
			logger.DebugFormat("Join completed successfully");
		}

		private void StartThread()
		{
			thread = T.Self.CreateThread(ThreadLoop);
			thread.Start();
		}

		private bool ShouldContinueLooping()
		{
			return !done;
		}

		private void LoopOnce()
		{
			Action action = operationQueue.Dequeue();
			if (action == null)
			{
				return;
			}
			logger.InfoFormat("Dequeue Action: <{0}>", action.Method.Name);
			action();
		}
	}
}
