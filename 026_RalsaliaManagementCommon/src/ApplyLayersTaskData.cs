/*
 * Data contract struct that carries the totals, a live-assignment flag and the full list of PvdId
 * values for a layer-application task.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
	[DataContract]
	public struct ApplyLayersTaskData
	{
		[DataMember]
		public int TotalCvdCount { get; set; }

		[DataMember]
		public int TotalOngoingCount { get; set; }

		[DataMember]
		public bool HaveLiveAssignments { get; set; }

		[DataMember]
		public IList<PvdId> AllCvds { get; set; }
	}
}
