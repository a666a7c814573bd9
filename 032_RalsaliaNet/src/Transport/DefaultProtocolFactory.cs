/*
 * Builds the transport's protocol objects by constructing concrete codec, reader, probe handler
 * and throttled socket types, passing through whatever socket, codec and rate limiter the caller
 * supplies.
 */
using Ralsalia.Common.Randomness;
using Ralsalia.Common.Time;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
	/// <summary>
	/// Creates low level protocol objects.
	/// </summary>
	public class DefaultProtocolFactory : IProtocolFactory
	{
		/// <see cref="IProtocolFactory.CreateMessageCodec"/>
		public IMessageCodec CreateMessageCodec()
		{
			return new MessageCodec();
		}

		/// <see cref="IProtocolFactory.CreateMessageReader"/>
		public IMessageReader CreateMessageReader(ISocket socket, IMessageCodec codec)
		{
			return new MessageReader(socket, codec);
		}

		/// <see cref="IProtocolFactory.CreateProbeHandler"/>
        public IProbeHandler CreateProbeHandler()
		{
		    // Each probe handler gets its own new random generator and scheduler rather than
		    // sharing instances.
		    return new ProbeHandler(new RandomGenerator(), new Scheduler());
		}

	    /// <see cref="IProtocolFactory.CreateThrottledSocket"/>
	    public virtual ISocket CreateThrottledSocket(ISocket socket, ILinkRateLimiter rateLimiter)
        {
            // Virtual, so a subclass can supply a different throttled socket.
            return new ThrottledSocket(socket, rateLimiter);
	    }
	}
}
