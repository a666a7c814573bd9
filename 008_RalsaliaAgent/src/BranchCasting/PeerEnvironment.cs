/*
 * Supplies a peer connection's context id, thread services, a fixed cooldown value of 10000, and
 * new proximity testers.
 */
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Time;

namespace Ralsalia.Agent.BranchCasting
{
	public class PeerEnvironment : IPeerEnvironment
	{
		public long ProxyContextId { get; private set; }

		public IThreadSevices ThreadServices { get; private set; }

		public PeerEnvironment(long proxyContextId, IThreadSevices threadSevices)
		{
			ProxyContextId = proxyContextId;
			ThreadServices = threadSevices;
		}

		public long ConnectionCooldownTime
		{
			get
			{
				return 10000L;
			}
		}

		public IProximityTester CreateProximityTester(IRemotePeer remotePeer)
		{
			// Each call returns a new tester with its own Scheduler as its time source, so retry
			// counts are never shared between peers.
			return new ProximityTester(remotePeer, new Scheduler());
		}
	}
}
