namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// Arithmetic shared by the workload analysis: a division by zero gives 0.
	/// </summary>
	public static class AnalysisUtils
	{
		public static long SafeDivide(long numerator, long denominator)
		{
			return denominator == 0 ? 0 : numerator / denominator;
		}

		public static double SafeDivide(double numerator, double denominator)
		{
			return denominator == 0 ? 0 : numerator / denominator;
		}
	}
}
