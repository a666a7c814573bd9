namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// What a transport probe measures: the round trip always, the bandwidth too when
    /// MeasureBandwidth is set, by sending two back-to-back packets of PacketPairSize bytes.
    /// </summary>
    public class ProbeOptions
    {
        public const int DefaultPacketPairSize = 8192;

        public static readonly ProbeOptions LatencyOnly = new ProbeOptions(false, DefaultPacketPairSize);

        public static readonly ProbeOptions LatencyBandwidthDefault = new ProbeOptions(true, DefaultPacketPairSize);

        public ProbeOptions(bool measureBandwidth, int packetPairSize)
        {
            MeasureBandwidth = measureBandwidth;
            PacketPairSize = packetPairSize;
        }

        public bool MeasureBandwidth { get; private set; }

        public int PacketPairSize { get; set; }

        public override string ToString()
        {
            return string.Format("[bandwidth={0}, packetPair={1}]", MeasureBandwidth, PacketPairSize);
        }
    }
}
