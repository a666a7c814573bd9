using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Randomness;
using Ralsalia.Common.Time;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Builds and reads transport probe messages. A probe sends one small request to time the round
    /// trip and, when bandwidth is measured, two back-to-back requests of PacketPairSize bytes. The
    /// peer stamps its arrival time on each response; the gap between the two arrivals gives the
    /// bandwidth. The callback gets the RTT in milliseconds and the bandwidth in bytes/s (NaN when
    /// not measured).
    /// </summary>
    public class ProbeHandler : IProbeHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ProbeHandler));

        private const string ProbeKey = "probe";
        private const string SequenceKey = "seq";
        private const string PayloadKey = "payload";
        private const string ArrivalKey = "arrival";

        private readonly IRandomGenerator randomGenerator;
        private readonly IScheduler scheduler;
        private readonly IDictionary<int, PendingProbe> pendingProbes = new Dictionary<int, PendingProbe>();

        public ProbeHandler(IRandomGenerator randomGenerator, IScheduler scheduler)
        {
            this.randomGenerator = randomGenerator;
            this.scheduler = scheduler;
        }

        public IList<IMessage> CreateProbeRequests(ProbeOptions options, OnProbeComplete callback)
        {
            int probeId = randomGenerator.NextInt();
            var probe = new PendingProbe(options, callback, scheduler.UtcNow);
            lock (pendingProbes)
            {
                pendingProbes[probeId] = probe;
            }

            var requests = new List<IMessage> { CreateRequest(probeId, 0, null) };
            if (options.MeasureBandwidth)
            {
                requests.Add(CreateRequest(probeId, 1, CreatePayload(options.PacketPairSize)));
                requests.Add(CreateRequest(probeId, 2, CreatePayload(options.PacketPairSize)));
            }
            return requests;
        }

        public IMessage CreateProbeResponse(IMessage request)
        {
            var parameters = new Dictionary<string, object>
            {
                { ProbeKey, request.Parameters[ProbeKey] },
                { SequenceKey, request.Parameters[SequenceKey] },
                { ArrivalKey, scheduler.UtcNow.Ticks },
            };
            return new Message(request.Id, MessageOpcode.TransportProbeResponse, MessageFlags.None, parameters);
        }

        public void HandleProbeRequestFailure(IMessage request)
        {
            int probeId = (int)request.Parameters[ProbeKey];
            lock (pendingProbes)
            {
                pendingProbes.Remove(probeId);
            }
            logger.DebugFormat("Probe {0} failed on request {1}", probeId, request);
        }

        public void HandleProbeResponse(IMessage response)
        {
            int probeId = (int)response.Parameters[ProbeKey];
            int sequence = (int)response.Parameters[SequenceKey];
            PendingProbe probe;
            lock (pendingProbes)
            {
                if (!pendingProbes.TryGetValue(probeId, out probe))
                {
                    logger.DebugFormat("Response for unknown probe {0} ignored", probeId);
                    return;
                }

                probe.Arrivals[sequence] = (long)response.Parameters[ArrivalKey];
                if (sequence == 0)
                {
                    probe.Rtt = (scheduler.UtcNow - probe.SentTime).TotalMilliseconds;
                }
                if (probe.Arrivals.Count < probe.ExpectedResponses)
                {
                    return;
                }
                pendingProbes.Remove(probeId);
            }

            probe.Callback(probe.Rtt, probe.CalculateBandwidth());
        }

        public void Dispose()
        {
            lock (pendingProbes)
            {
                pendingProbes.Clear();
            }
        }

        private static IMessage CreateRequest(int probeId, int sequence, byte[] payload)
        {
            var parameters = new Dictionary<string, object> { { ProbeKey, probeId }, { SequenceKey, sequence } };
            if (payload != null)
            {
                parameters[PayloadKey] = payload;
            }
            return new Message(probeId, MessageOpcode.TransportProbeRequest, MessageFlags.None, parameters);
        }

        /// <summary>
        /// Random bytes, so that a compressing transport cannot shrink the packet pair.
        /// </summary>
        private byte[] CreatePayload(int size)
        {
            var payload = new byte[size];
            for (int i = 0; i < size; i += 4)
            {
                byte[] word = BitConverter.GetBytes(randomGenerator.NextInt());
                Array.Copy(word, 0, payload, i, Math.Min(4, size - i));
            }
            return payload;
        }

        private sealed class PendingProbe
        {
            public PendingProbe(ProbeOptions options, OnProbeComplete callback, DateTime sentTime)
            {
                Options = options;
                Callback = callback;
                SentTime = sentTime;
                Rtt = double.NaN;
                Arrivals = new Dictionary<int, long>();
            }

            public ProbeOptions Options { get; private set; }

            public OnProbeComplete Callback { get; private set; }

            public DateTime SentTime { get; private set; }

            public double Rtt { get; set; }

            public IDictionary<int, long> Arrivals { get; private set; }

            public int ExpectedResponses
            {
                get { return Options.MeasureBandwidth ? 3 : 1; }
            }

            /// <summary>
            /// The second packet of the pair arrives one transmission time after the first, e.g.
            /// 8192 bytes 8 ms apart gives 1024000 bytes/s.
            /// </summary>
            public double CalculateBandwidth()
            {
                if (!Options.MeasureBandwidth)
                {
                    return double.NaN;
                }
                double gapSeconds = TimeSpan.FromTicks(Arrivals[2] - Arrivals[1]).TotalSeconds;
                return gapSeconds > 0 ? Options.PacketPairSize / gapSeconds : double.NaN;
            }
        }
    }
}
