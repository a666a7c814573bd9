/*
 * Accepts incoming connections on a server socket and turns each completed pair of data and
 * control sockets into a Channel. Binding runs on a scheduler timer and is retried after every
 * failure until it succeeds; only then does the accept loop start, and it re-arms itself on each
 * completion. Every accepted socket goes through asynchronous protocol negotiation. The first
 * socket carrying a connection token waits in danglingConnections until a second socket with the
 * same token arrives, and then the two become one channel. A periodic timer purges unpaired
 * entries that have waited too long, and Dispose stops both timers, closes the waiting sockets and
 * closes the server socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
	/// <summary>
	/// Server side listening facility. This class listens on a socket, accepting and creating communication channels.
	/// User facing.
	/// </summary>
    public sealed class Listener : IDisposable
	{
        /// <summary>
        /// One entry in danglingConnections, holding the socket that arrived first for a token
        /// until its partner shows up.
        /// </summary>
        private sealed class StoredConnection
        {
            /// <summary>
            /// Get/Set the stored socket.
            /// </summary>
            public ISocket Socket { get; set; }
            /// <summary>
            /// Get/Set the stored socket inserted time stamp.
            /// </summary>
            public DateTime TimeStamp { get; set; }
            /// <summary>
            /// The number of connections to be registered on this channel. Override's channel token content.
            /// </summary>
            public int NumRegisteredConnection { get; set; }
            /// <summary>
            /// Check whether stored socket is valid. In case the indicator is false, the associated socket expired, but we
            ///  still hold it as for the fact we already got a valid connection, and we know the socket can arrive and complete
            ///  the dangling connection. In this case we expect a valid socket to be inserted.
            /// </summary>
            public bool IsSocketValid { get; set; }
            /// <summary>
            /// Get/Set the stored security token received with the connection request.
            /// </summary>
            public ConnectionToken SecurityToken { get; set; }
        }
        /// <summary>
        /// Stands in for the token of clients that negotiate without security; its Control type
        /// makes the new socket the control socket and leaves the data socket null.
        /// </summary>
        private static readonly ConnectionToken ObsoleteVersionConnectionToken = new ConnectionToken(0, ConnectionToken.SocketType.Control);
        private const int ServerCoreHardcodedMaxNumConnectedClients = 5000;
        private readonly IProtocolFactory protocolFactory;
        private readonly IChannelEventHandlerFactory agentHandlerFactory;
        private readonly IChannelEventHandlerFactory upgradeAgentHandlerFactory;
        private readonly INetEnvironment netEnvironment;
        private readonly PublisherCallbackManager callbackManager;
        private readonly ISocket serverSocket;
        /// <summary>
        /// Keyed by the connection token number. Every access in this class takes the dictionary's
        /// write lock.
        /// </summary>
        private readonly ReadWriteSyncDictionary<long, StoredConnection> danglingConnections = new ReadWriteSyncDictionary<long, StoredConnection>("danglingConnections", 10000U);
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Listener));
        private bool disposed;
        private readonly IScheduler scheduler;
        private readonly ITimer obsoleteConnectionTimer;
        private readonly ITimer bindAndListenTimer;
        /// <summary>
        /// Serves both as the purge timer's period and as the maximum age of an unpaired entry.
        /// </summary>
        private TimeSpan purgeInterval;
		/// <summary>
		/// Ensures the failure callback is raised at most once per listener, however many bind
		/// attempts fail.
		/// </summary>
		private bool notYetFailedToBind = true;

		/// <summary>
        /// Create a new Listener, listening on the given ip/port endpoint.
		/// </summary>
		/// <param name="serverSocket">Underlying low level socket to bind on.</param>
        /// <param name="endpoint">The endpoint (ip/port) to bind on.</param>
        /// <param name="backlog">Max number of pending connections to queue when accepting.</param>
		/// <param name="protocolFactory">Factory to create standard objects.</param>
		/// <param name="agentHandlerFactory">Factory to use for creating MessageHandler objects for a successful connection.</param>
		/// <param name="upgradeAgentHandlerFactory">Factory to use for creating MessageHandler objects for a client which should be updated.</param>
		/// <param name="netEnvironment">The network environment.</param>
		/// <param name="callbackManager">The object used to hold publishing callbacks.</param>
        public Listener(ISocket serverSocket, IPEndPoint endpoint, int backlog, IProtocolFactory protocolFactory, IChannelEventHandlerFactory agentHandlerFactory, IChannelEventHandlerFactory upgradeAgentHandlerFactory, INetEnvironment netEnvironment, PublisherCallbackManager callbackManager)
        {
            logger.TraceFormat("Listener binding at {0}", endpoint);

            this.protocolFactory = protocolFactory;
            this.agentHandlerFactory = agentHandlerFactory;
            this.upgradeAgentHandlerFactory = upgradeAgentHandlerFactory;
            this.serverSocket = serverSocket;
            this.netEnvironment = netEnvironment;
		    this.callbackManager = callbackManager;
			scheduler = netEnvironment.Scheduler;

            // Both timers are created here and armed in ResetTimers.
            obsoleteConnectionTimer = scheduler.Schedule(PurgeObsoleteConnections, Logger.GetContext());
		    // The lambda captures endpoint and backlog, so every retry binds with the same
		    // arguments.
		    bindAndListenTimer = scheduler.Schedule(timer => SafeBindAndListen(timer, endpoint, backlog), Logger.GetContext());

		    ResetTimers();
        }

        /// <summary>
        /// The timer is stopped before the attempt so it cannot fire again mid-bind. On failure the
        /// timer is re-armed with the retry interval; on success the timer is disposed and the
        /// accept loop starts.
        /// </summary>
        private void SafeBindAndListen(ITimer timer, IPEndPoint endpoint, int backlog)
        {
            try
            {
                timer.Stop();
                serverSocket.BindAndListen(endpoint, backlog);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to bind on socket. Retrying...", ex);
                ReportFirstBindingError();
                timer.Reset(GetPublishingRetryInterval());
                return;
            }

            // Dispose sets disposed under this same lock, so accepting can never start on a
            // listener that Dispose has already closed.
            lock (serverSocket)
            {
                if (disposed)
                {
                    return;
                }

                timer.Dispose();
                logger.TraceFormat("Listener starting to accept at {0}", endpoint);
                serverSocket.AcceptAsync(OnAcceptCompleted);
                callbackManager.CallbackOnSuccess();
            }
        }

        /// <summary>
        /// Later failures are only logged and retried. The flag is never reset, so a success
        /// followed by a new failure raises no second failure callback.
        /// </summary>
        private void ReportFirstBindingError()
        {
            if (notYetFailedToBind)
            {
                notYetFailedToBind = false;
                callbackManager.CallbackOnFailure();
            }
        }

        /// <summary>
        /// Read from configuration in milliseconds on every failure, defaulting to 60000, which is
        /// one minute.
        /// </summary>
        private TimeSpan GetPublishingRetryInterval()
        {
            return TimeSpan.FromMilliseconds(ConfigEnvironment.GetConfigNumericLong("listenerPublishingRetryInterval", 60000));
        }

        /// <summary>
        /// Also in milliseconds with a 60000 default; static because it reads only configuration.
        /// </summary>
        private static TimeSpan GetPurgeConnectionsPeriod()
	    {
	        return TimeSpan.FromMilliseconds(ConfigEnvironment.GetConfigNumericLong("listenerPurgeConnectionsInterval", 60000));
	    }

	    private void ResetTimers()
	    {
	        ResetObsoleteConnectionTimer();
            // A zero delay runs the first bind attempt promptly on the scheduler rather than
            // inside the constructor.
            bindAndListenTimer.Reset(TimeSpan.Zero);
	    }
        /// <summary>
        /// Re-reads the period from configuration on every call, and PurgeObsoleteConnections calls
        /// this on each run, so a changed setting takes effect from the next cycle.
        /// </summary>
        private void ResetObsoleteConnectionTimer()
        {
            purgeInterval = GetPurgeConnectionsPeriod();
            obsoleteConnectionTimer.Reset(purgeInterval, purgeInterval);
        }

	    /// <summary>
	    /// The next accept is posted before this result is handled, so a failed accept or a slow
	    /// socket setup never stops the listener from accepting; failures are only logged.
	    /// </summary>
	    private void OnAcceptCompleted(SocketError status, IRawSocket acceptedRawSocket)
		{
            serverSocket.AcceptAsync(OnAcceptCompleted);

			if (status == SocketError.Success)
			{
                InitAcceptedSocket(acceptedRawSocket);
                return;
			} 

            logger.WarnFormat("Failed accepting a connection. SocketError: {0}", status);
		}

        private void InitAcceptedSocket(IRawSocket acceptedRawSocket)
        {
            // A null result means the raw socket is dropped without negotiation.
            ISocket socket = serverSocket.InitNewSocket(acceptedRawSocket);
            if (socket == null)
            {
                return;
            }
            IProtocolNegotiator protocolNegotiator = netEnvironment.CreateProtocolNegotiator();
            // Negotiation completes asynchronously and reports its outcome to OnPeerAvailable.
            protocolNegotiator.AcceptProtocolNegotiation(socket, OnPeerAvailable);
        }

	    /// <summary>
	    /// Pairs sockets by token. Obsolete clients skip the dictionary and get a channel at once
	    /// with no data socket. Otherwise the first socket with token T is stored and the method
	    /// returns. When a second socket with T arrives, the stored entry is removed and the two
	    /// are paired: if the new socket is Data, the stored one becomes the control socket, and
	    /// vice versa.
	    /// </summary>
	    private void TryToCreateChannel(ISocket newSocket, ServerError status, ConnectionToken connectionToken)
        {
            StoredConnection sc = new StoredConnection { Socket = null };
            if (connectionToken.ConnectionType == ConnectionToken.SocketType.ObsoleteWithNoSecurity)
            {
                connectionToken = ObsoleteVersionConnectionToken;
            }
            else
            {
                danglingConnections.EnterWriteLock();
                try
                {
                    if (danglingConnections.TryGetValue(connectionToken.Token, out sc))
                    {
                        if (sc.IsSocketValid)
                        {
                            danglingConnections.Remove(connectionToken.Token);
                        }
                        else
                        {
                            // The entry exists but holds no usable socket, so the new socket fills
                            // it and waits for its partner.
                            sc.Socket = newSocket;
                            sc.IsSocketValid = true;
                            return;
                        }
                    }

                    else
                    {
                        // The timestamp comes from the scheduler's clock, which the purge compares
                        // against.
                        danglingConnections[connectionToken.Token] = new StoredConnection { Socket = newSocket, TimeStamp = scheduler.UtcNow, IsSocketValid = true };
                        return;
                    }
                }
                finally
                {
                    danglingConnections.ExitWriteLock();
                }
            }

            // Roles are decided only by the type of the socket that arrived second; on the
            // obsolete path sc.Socket is null, so dataSocket is null.
            ISocket dataSocket = connectionToken.ConnectionType == ConnectionToken.SocketType.Data ? newSocket : sc.Socket;
            ISocket controlSocket = connectionToken.ConnectionType == ConnectionToken.SocketType.Data ? sc.Socket : newSocket;
            CreateChannel(dataSocket, controlSocket, status);
		}

	    /// <summary>
	    /// A non-success status here means one of the two version statuses let through by
	    /// OnPeerAvailable, and such clients get a handler from the upgrade factory instead. If
	    /// handler creation, channel construction or OnChannelCreated throws a non-fatal exception,
	    /// both sockets are closed. The null checks cover the obsolete path, which has no data
	    /// socket.
	    /// </summary>
	    private void CreateChannel(ISocket dataSocket, ISocket controlSocket, ServerError status)
	    {
	        var handlerFactory = agentHandlerFactory;

            if (status != ServerError.Success)
            {
                logger.TraceFormat("Failed negotiating protocol with client {0} - {1}", dataSocket, status);
                handlerFactory = upgradeAgentHandlerFactory;
            }

            logger.VerboseFormat("Getting channel event handler");
	        IChannelEventHandler handler;
            Channel channel;
	        try
	        {
	            handler = handlerFactory.GetHandler();
	            // Each channel gets its own rate limiter and its own control socket wrapper.
	            channel = new Channel(controlSocket, dataSocket, CreateLinkRateLimiter(), protocolFactory, new ServerThrottledControlSocketWrapper())
                {
                    EventHandler = handler
                };
	        }
            catch (Exception ex)
	        {
	            // Fatal exceptions propagate; for any other failure the sockets are closed so the
	            // pair is not leaked.
	            if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.ErrorFormat("exception on getting channel event handler from handler factory in Listener OnPeerAvailable: {0}", ex);
                if (dataSocket != null)
                {
                    dataSocket.Close();
                }
                controlSocket.Close();
                return;
	        }
	        try
	        {
    	        // The handler is notified only after the channel has been fully constructed with
    	        // the handler attached.
    	        handler.OnChannelCreated(channel);
	        }
            catch (Exception ex)
	        {
	            if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.ErrorFormat("exception on invoking succesful channel creation handler in Listener OnPeerAvailable: {0}", ex);
                if (dataSocket != null)
                {
                    dataSocket.Close();
                }
                controlSocket.Close();
	        }
	    }

        /// <summary>
        /// Builds separate incoming and outgoing limiters. Each one is a RateLimiter with its own
        /// bandwidth sensor, wrapped in a ChainedRateLimiter, and all of them share the listener's
        /// scheduler.
        /// </summary>
        private ILinkRateLimiter CreateLinkRateLimiter()
        {
            IRateLimiter incoming = new RateLimiter(scheduler, new SimpleBandwidthSensor(scheduler), "Default incoming");
            IRateLimiter incomingLimiter = new ChainedRateLimiter(incoming);
            IRateLimiter outgoing = new RateLimiter(scheduler, new SimpleBandwidthSensor(scheduler), "Default outgoing");
            IRateLimiter outgoingLimiter = new ChainedRateLimiter(outgoing);
            return new LinkRateLimiter(incomingLimiter, outgoingLimiter);
        }

	    private void OnPeerAvailable(ISocket newSocket, ServerError status, ConnectionToken connectionToken)
	    {
            // There was a failure during negotiation, we close the connection.
            if (status != ServerError.Success && status != ServerError.SoftwareVersionNeedUpgrade && status != ServerError.SoftwareVersionIsTooOld)
            {
                newSocket.Close();
                return;
            }
            // Success and both version statuses continue to pairing; CreateChannel separates them
            // by handler factory.
            TryToCreateChannel(newSocket, status, connectionToken);
	    }

		/// <summary>
		/// Shuts down the listener gracefully.
		/// </summary>
		public void Close()
		{
			// Same as Dispose.
			Dispose();
		}

        /// <summary>
        /// Shuts down the listener gracefully.
        /// </summary>
	    public void Dispose()
	    {
            // Makes repeated Close or Dispose calls harmless; they only log.
            if (disposed)
            {
                logger.DebugFormat("Tried to dispose an already disposed listener - ignoring.");
                return;
            }

            logger.DebugFormat("Disposing of listener - shutting down the server socket gracefully.");

            try
            {
                // Timers go first, so no new bind attempt or purge is scheduled. A bind already in
                // progress will see disposed under the serverSocket lock and will not start
                // accepting.
                DisposeTimer(bindAndListenTimer);
                DisposeTimer(obsoleteConnectionTimer);
            }
            finally
            {
                lock (serverSocket)
                {
                    disposed = true;
                    danglingConnections.EnterWriteLock();
                    try
                    {
                        logger.DebugFormat("Disposing unpaired opened connections.");
                        foreach (KeyValuePair<long, StoredConnection> pair in danglingConnections)
                        {
                            // Only valid entries hold a socket to dispose.
                            if (pair.Value.IsSocketValid)
                            {
                                pair.Value.Socket.Dispose();
                            }
                        }
                        danglingConnections.Clear();
                    }
                    finally
                    {
                        danglingConnections.ExitWriteLock();
                    }

                    // Shutdown is attempted only on a connected socket, but Close always runs.
                    if (serverSocket.Connected)
                    {
                        serverSocket.Shutdown();
                    }
                    serverSocket.Close();
                }
		    }
	    }

	    /// <summary>
	    /// Stops and disposes the timer; a null timer is skipped.
	    /// </summary>
	    private void DisposeTimer(ITimer timer)
	    {
	        if (timer != null)
	        {
                timer.Stop();
                timer.Dispose();
	        }
	    }

	    /// <summary>
	    /// Re-arms the timer first, which also refreshes purgeInterval from configuration. An entry
	    /// is removed only when its age is strictly greater than purgeInterval. With a 60 second
	    /// interval, an entry stored at t=0 is kept at t=60 and removed at the first run after
	    /// that. Keys are collected first and removed in a second pass so the dictionary is not
	    /// modified while it is being enumerated.
	    /// </summary>
	    private void PurgeObsoleteConnections(ITimer aTimer)
	    {
            ResetObsoleteConnectionTimer();

            DateTime currentTimeStamp = scheduler.UtcNow;
            danglingConnections.EnterWriteLock();
            try
            {
                IList<long> indicesToBeRemoved = new List<long>(danglingConnections.Count);
                foreach (KeyValuePair<long, StoredConnection> pair in danglingConnections)
                {
                    if (pair.Value.TimeStamp + purgeInterval < currentTimeStamp)
                    {
                        indicesToBeRemoved.Add(pair.Key);
                    }
                }

                foreach (long index in indicesToBeRemoved)
                {
                    if (danglingConnections[index].IsSocketValid)
                    {
                        logger.WarnFormat("Connection id {0} was identified as orphaned for too long. Closing.", index);
                        // A socket that waited too long for its partner is disposed; its partner
                        // arriving later would simply start a new entry.
                        danglingConnections[index].Socket.Dispose();
                    }
                    danglingConnections.Remove(index);
                }
            }
            catch (Exception ex)
            {
                // Non-fatal errors are logged so the purge timer keeps running, and the finally
                // block always releases the write lock.
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Exception while purging obsolete connections.", ex);
            }
            finally
            {
                danglingConnections.ExitWriteLock();
            }
	    }
	}
}
