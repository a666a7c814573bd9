/*
 * Carries a snapshot of an instance's download counters, retry count and state between calls;
 * RvmInstanceBase.Status builds and reads it, and a null count means the value is unknown.
 */
using System;
using System.Runtime.Serialization;
using Ralsalia.Common.Web;

namespace Ralsalia.Management.Common
{
	[Serializable]
	[DataContract]
	public class RvmInstanceStatus : RvmObject
	{
		[DataMember]
        public long? BytesDownloaded { get; set; }

		[DataMember]
        public long? BytesTotal { get; set; }

		[DataMember]
        public long? SecondsElapsed { get; set; }

		[DataMember]
        public int? Retries { get; set; }

		[DataMember]
		public RvmInstanceState Mode { get; set; }	
		
        /// <summary>
        /// Null counts print as empty text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("RvmInstanceStatus: " + 
                "[bytesDownloaded={0}, bytesTotal={1}, secondsElapsed={2}, retries={3}, mode={4}]",
                BytesDownloaded, BytesTotal, SecondsElapsed, Retries, Mode);
        }
	}
}
