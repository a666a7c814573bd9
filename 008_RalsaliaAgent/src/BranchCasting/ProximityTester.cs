/*
 * Measures the round-trip time of an echo to a remote peer and retries up to a configured number
 * of times. StartTest sends an echo and records the send time. The caller then calls
 * HandleEchoResponse when the reply arrives; it either ends the test or starts the next attempt
 * itself.
 */
using System;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;

namespace Ralsalia.Agent.BranchCasting
{
	public class ProximityTester : IProximityTester
	{
		public bool Success
		{
			get
			{
				return this.success;
			}
		}

		public ProximityTester(IRemotePeer remotePeer, ITimeService timeService)
		{
			this.remotePeer = remotePeer;
			this.timeService = timeService;
			this.triesLeft = ConfigEnvironment.GetConfigNumericInt("branchPeersProximityRetries", 3);
		}

		public void StartTest()
		{
			// If a response is handled before the real send time below is set, the time is
			// measured from MaxValue. That gives a negative RTT, which counts as passing.
			this.pingStartTime = DateTime.MaxValue;
			this.remotePeer.Echo(true);
			this.pingStartTime = this.timeService.UtcNow;
			// Each echo uses up one try. With the default of 3, a peer that always answers slowly
			// is echoed three times in all.
			this.triesLeft--;
		}

		public bool HandleEchoResponse()
		{
			// The threshold is read again on every response, with a default of 10 ms, and an RTT
			// equal to it fails.
			double num = (double)ConfigEnvironment.GetConfigNumericInt("branchPeersProximityMs", 10);
			double totalMilliseconds = (this.timeService.UtcNow - this.pingStartTime).TotalMilliseconds;
			ProximityTester.logger.TraceFormat("Proximity check completed, RTT: {0:F1}ms", new object[]
			{
				totalMilliseconds
			});
			if (totalMilliseconds < num)
			{
				this.success = true;
				return true;
			}
			if (this.triesLeft > 0)
			{
				ProximityTester.logger.DebugFormat("Proximity check failed, RTT too high. expected under: {0:F1}ms, actual: {1:F1}ms. {2} retries left.", new object[]
				{
					num,
					totalMilliseconds,
					this.triesLeft
				});
				this.StartTest();
				// A return of false means another echo is under way and the caller should wait for
				// its response.
				return false;
			}
			ProximityTester.logger.DebugFormat("Proximity check failed, RTT too high. expected under: {0:F1}ms, actual: {1:F1}ms. No retries left.", new object[]
			{
				num,
				totalMilliseconds
			});
			// A return of true ends the test here as well, but Success stays false, so callers
			// must check Success and not the return value.
			return true;
		}

		private static readonly ILogger logger = LogFactory.GetLogger(typeof(ProximityTester));

		private readonly IRemotePeer remotePeer;

		private readonly ITimeService timeService;

		private DateTime pingStartTime;

		private int triesLeft;

		private bool success;
	}
}
