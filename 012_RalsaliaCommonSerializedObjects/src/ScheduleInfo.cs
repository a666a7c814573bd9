/*
 * Holds how a report runs: its run type, a repeat interval with its unit, and a start time.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
	public class ScheduleInfo
	{
		private ReportRunType runType;
		private ReportScheduleUnit schedulerUnit;
		private int schedulerInterval;
		private DateTime startTime;

		public virtual ReportRunType RunType
		{
			get { return runType; }
			set { runType = value; }
		}

		public virtual ReportScheduleUnit SchedulerUnit
		{
			get { return schedulerUnit; }
			set { schedulerUnit = value; }
		}

		/// <summary>
		/// Paired with SchedulerUnit; the setter makes no range check, so zero or negative values
		/// are stored as given.
		/// </summary>
		public virtual int SchedulerInterval
		{
			get { return schedulerInterval; }
			set { schedulerInterval = value; }
		}

		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}
	}
}
