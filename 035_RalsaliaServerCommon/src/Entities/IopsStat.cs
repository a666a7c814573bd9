using System;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// The count of one kind of file system operation a server made on a volume over a period
    /// (in seconds) that ended at EndTime.
    /// </summary>
    public class IopsStat
    {
        public virtual int Id { get; set; }

        public virtual int ServerId { get; set; }

        public virtual int VolumeId { get; set; }

        public virtual IopsStatTypes Type { get; set; }

        public virtual long Value { get; set; }

        public virtual short Period { get; set; }

        public virtual DateTime EndTime { get; set; }
    }
}
