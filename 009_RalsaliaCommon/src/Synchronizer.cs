/*
 * Lets one thread block until another thread signals completion, using Monitor Wait and PulseAll
 * on the object itself. Synchronizer keeps a completion flag. Synchronizer<T> adds a result that
 * is stored before the signal, so the woken waiter reads it. CountableSynchronizer counts down
 * from a starting number and only reports completion after that many NotifyComplete calls. Reset
 * clears the state and wakes waiters, which then see an incomplete state.
 */
using System;
using System.Threading;

namespace Ralsalia.Common
{
	public class Synchronizer
	{
        public virtual Boolean Completed { get; protected set; }

		public virtual Boolean BlockUntilNotifyComplete()
		{
			lock (this)
			{
				// The thread waits only once. It wakes on any PulseAll, including one from Reset,
				// and then returns the flag as it stands, which can be false. If no pulse arrives
				// within 15 minutes, a TimeoutException is thrown.
				if (!Completed)
				{
					if (!Monitor.Wait(this, 15 * 60 * 1000 /*15 minutes*/))
					{
						throw new TimeoutException(String.Format(
								"Waited for too long - possible deadlock detected, timeout is {0} ms", StringUtils.FormatNumber(15 * 60 * 1000)));
					}
				}

				return Completed;
			}
		}

		public virtual Boolean BlockUntilNotifyComplete(int millis)
		{
			lock (this)
			{
				if (!Completed)
				{
					// The thread waits at most millis once and returns the flag whether or not the
					// wait timed out, so false means it was not completed by the end of the wait.
					var result = !Monitor.Wait(this, millis);
					if (result)
						return Completed;
				}

				return Completed;
			}
		}

		public virtual void NotifyComplete()
		{
			lock (this)
			{
				Completed = true;
				Monitor.PulseAll(this);
			}
		}

		/// <summary>
		/// The argument is ignored.
		/// </summary>
		public virtual void NotifyComplete<T>(T param)
		{
			NotifyComplete();
		}

		public virtual void Reset()
		{
			lock (this)
			{
				Completed = false;
				Monitor.PulseAll(this);
			}
		}
	}

	public class Synchronizer<T>
	{
		public T Result { get; private set; }

		private readonly Synchronizer sync = new Synchronizer();
        
		public void NotifyComplete(T result)
		{
			// Stored before the signal, so the thread woken by it reads this result.
			Result = result;
			sync.NotifyComplete();
		}

		public T BlockUntilNotifyComplete()
		{
			sync.BlockUntilNotifyComplete();
			return Result;
		}
		
		public T BlockUntilNotifyComplete(int millis)
		{
			var success = sync.BlockUntilNotifyComplete(millis);
			// A false return covers a timeout as well as a wake-up from Reset before completion.
			if (!success)
				throw new TimeoutException("Error waiting for synchronizer to complete");
			
			return Result;
		}
		
		public void Reset()
		{
		    Result = default(T);
			sync.Reset();
		}
	}
    
    public class CountableSynchronizer : Synchronizer
    {
        public CountableSynchronizer(long count)
        {
			internalCallCount = count;
            initialCount = count;
        }

        /// <summary>
        /// Unlike the base class, the thread waits in a loop, because every NotifyComplete pulses
        /// waiters before the count reaches zero. For example, with a count of 3, the first two
        /// calls wake the waiters and they wait again, and only the third call releases them.
        /// </summary>
        public override Boolean BlockUntilNotifyComplete()
        {
            lock (this)
            {
                while (!Completed)
                {
                    if (!Monitor.Wait(this, 15 * 60 * 1000 /*15 minutes*/))
                    {
                        throw new TimeoutException(String.Format(
                                "Waited for too long - possible deadlock detected, timeout is {0} ms", StringUtils.FormatNumber(15 * 60 * 1000)));
                    }
                }

                return Completed;
            }
        }

        public override Boolean BlockUntilNotifyComplete(int millis)
        {
            lock (this)
            {
                while (!Completed)
                {
                    // Each wait restarts with the full millis, so the total time can be longer
                    // than millis when early pulses arrive. A timed-out wait returns false.
                    var result = !Monitor.Wait(this, millis);
                    if (result)
                        return false;
                }

                return Completed;
            }
        }

        public override Boolean Completed
        {
            // Completed is true only when the count is exactly zero. The flag that the base class
            // sets is not read here, so extra calls that push the count below zero make it false
            // again.
            get { return Interlocked.Read(ref internalCallCount) == 0; }
        }

        public override void NotifyComplete()
        {
            Interlocked.Decrement(ref internalCallCount);
            base.NotifyComplete();
        }

        public override void Reset()
        {
            internalCallCount = initialCount;
            // The count is restored first, so the waiters woken by the base Reset see an
            // incomplete state.
            base.Reset();
        }


        private long internalCallCount;
		private readonly long initialCount;
    }
}
