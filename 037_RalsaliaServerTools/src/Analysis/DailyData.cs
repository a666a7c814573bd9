using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// The subtransactions of one day (or of one client): their cumulative figures and how many
	/// each client ran, so that AverageSamples gives the uploads of an average client.
	/// </summary>
	class DailyData
	{
		private readonly Dictionary<long, long> samplesPerCvd = new Dictionary<long, long>();

		public CumulativeData CumulativeData { get; private set; }

		public long AverageSamples
		{
			get { return AnalysisUtils.SafeDivide(CumulativeData.SampleCount, samplesPerCvd.Count); }
		}

		public DailyData()
		{
			CumulativeData = new CumulativeData();
		}

		public DailyData(SubTransaction subTransaction) : this()
		{
			Process(subTransaction);
		}

		public void Process(SubTransaction subTransaction)
		{
			CumulativeData.Process(subTransaction);
			long samples;
			samplesPerCvd.TryGetValue(subTransaction.PvdId, out samples);
			samplesPerCvd[subTransaction.PvdId] = samples + 1;
		}
	}
}
