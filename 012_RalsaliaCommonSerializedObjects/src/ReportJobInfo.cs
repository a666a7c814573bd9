/*
 * Holds one report job's settings (name, type, details, scope, duration, start and end times, a
 * repeat interval with its unit, and a notify list) as a serializable object with no logic.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
	[Serializable]
	public class ReportJobInfo
	{
		/// <summary>
		/// Because the class is marked Serializable, runtime serialization stores these private
		/// fields by name, so renaming one changes the serialized form.
		/// </summary>
		private string jobName;
		private ReportType type;
		private string details;
		private ReportScope scope;
		private ReportDuration durationType;
		/// <summary>
		/// Read together with intervalUnit; no setter checks the range, so zero or negative values
		/// are kept as given.
		/// </summary>
		private int interval;
		private ReportScheduleUnit intervalUnit;
		private DateTime startTime;
		private DateTime endTime;
		private int durationNumber;
		private string nofityList;

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1044:PropertiesShouldNotBeWriteOnly")]
		public virtual string JobName
		{
			get { return jobName; }
			set { jobName = value; }
		}

		public ReportType Type
		{
			get { return type; }
			set { type = value; }
		}

		public string Details
		{
			get { return details; }
			set { details = value; }
		}

		public ReportScope Scope
		{
			get { return scope; }
			set { scope = value; }
		}

		public ReportDuration DurationType
		{
			get { return durationType; }
			set { durationType = value; }
		}

		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		public DateTime EndTime
		{
			get { return endTime; }
			set { endTime = value; }
		}

		public int DurationNumber
		{
			get { return durationNumber; }
			set { durationNumber = value; }
		}

		public string NofityList
		{
			get { return nofityList; }
			set { nofityList = value; }
		}

		public ReportScheduleUnit IntervalUnit
		{
			get { return intervalUnit; }
			set { intervalUnit = value; }
		}

		public int Interval
		{
			get { return interval; }
			set { interval = value; }
		}
	}
}
