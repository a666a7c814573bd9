using System;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A network traffic statistic as it travels to the console, with the counter type as a
    /// number.
    /// </summary>
    [Serializable]
    public class NetTrafficStatInfo
    {
        public int Id { get; set; }

        public long ByteCount { get; set; }

        public DateTime StatTime { get; set; }

        public int Type { get; set; }
    }
}
