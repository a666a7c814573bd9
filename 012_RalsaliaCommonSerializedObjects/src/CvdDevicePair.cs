using System.Runtime.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// Represents a CVD to device pair
	/// </summary>
	[DataContract]
	public class CvdDevicePair 
	{
		/// <summary>
		/// Returns/sets the cvd id 
		/// </summary>
		[DataMember]
		public PvdId CvdId { get; set; }

		/// <summary>
		/// Returns/sets the device id 
		/// </summary>
		[DataMember]
		public ContainerId DeviceId { get; set; }
		
		/// <summary>
		/// Constructs an instnace from the provided params
		/// </summary>
		/// <param name="cvdId">Cvd id</param>
		/// <param name="deviceId">Device id</param>
		public CvdDevicePair(PvdId cvdId, ContainerId deviceId)
		{
			// Both ids are stored as given, with no null check. The DataContract serializer
			// populates the members without calling this constructor.
			CvdId = cvdId;
			DeviceId = deviceId;
		}
	}
}
