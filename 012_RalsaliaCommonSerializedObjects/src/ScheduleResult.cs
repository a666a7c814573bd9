/*
 * Pairs an error code with detail text, both given to the constructor, as a serializable result.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
	[Serializable]
	public class ScheduleResult
	{
		public ScheduleResult(ErrorCode errorCode, string details)
		{
			ErrorCode = errorCode;
			Details = details;
		}

		public ErrorCode ErrorCode { get; set; }
		public string Details { get; set; }
	}
}
