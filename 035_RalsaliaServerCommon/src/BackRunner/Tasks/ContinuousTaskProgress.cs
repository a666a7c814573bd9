namespace Ralsalia.Server.Common.BackRunner.Tasks
{
    /// <summary>
    /// Reads how much of a state's work is done and how much there is in all.
    /// </summary>
    public delegate void ProgressCallback(ref long currentProgress, ref long totalProgressToAchieve);

    /// <summary>
    /// Moves a state's progress continuously through its range: with 10 of 40 files done, a
    /// state running from 30 to 70 shows 40. The result then goes through the inner formatter.
    /// </summary>
    public class ContinuousTaskProgress : ITaskProgressFormater
    {
        private readonly ITaskProgressFormater inner;
        private readonly ProgressCallback progressCallback;

        public ContinuousTaskProgress(ITaskProgressFormater inner, ProgressCallback progressCallback)
        {
            this.inner = inner;
            this.progressCallback = progressCallback;
        }

        public string FormatProgressString(string progressString)
        {
            return inner.FormatProgressString(progressString);
        }

        public int FormatProgressCounter(int progressCounter)
        {
            return inner.FormatProgressCounter(progressCounter);
        }

        public int FormatProgressCounter(int startProgressCounter, int endProgressCounter)
        {
            long current = 0;
            long total = 0;
            progressCallback(ref current, ref total);
            int progress = startProgressCounter;
            if (total > 0)
            {
                progress += (int) ((endProgressCounter - startProgressCounter) * System.Math.Min(current, total) / total);
            }
            return inner.FormatProgressCounter(progress);
        }
    }
}
