/*
 * Holds five change rates, each multiplied by 100 and truncated to an int. Enumeration yields
 * hourly, total, daily, weekly and monthly in that order, which FileExtensionsAdvicer follows as
 * it lowers its threshold step by step.
 */
namespace Ralsalia.Server.Tools.DiffFileAnalayzer
{
    using System.Collections;

    public struct StatisticOfDiffFileStruct : IEnumerable
    {
        public StatisticOfDiffFileStruct(double hourlyChange, double dailyChange, double weeklyChange, double monthlyChange, double totalChange)
        {
            this.hourlyChange = Normalize(hourlyChange);
            this.dailyChange = Normalize(dailyChange);
            this.weeklyChange = Normalize(weeklyChange);
            this.monthlyChange = Normalize(monthlyChange);
            this.totalChange = Normalize(totalChange);
        }

        public int hourlyChange;
        public int dailyChange;
        public int weeklyChange;
        public int monthlyChange;
        public int totalChange;

        private static int Normalize(double x)
        {
            // The cast truncates toward zero, so 0.257 becomes 25 and -0.257 becomes -25.
            return (int)(100 * x);
        }

        public IEnumerator GetEnumerator()
        {
            yield return this.hourlyChange;
            yield return this.totalChange;
            yield return this.dailyChange;
            yield return this.weeklyChange;
            yield return this.monthlyChange;
        }
    }
}
