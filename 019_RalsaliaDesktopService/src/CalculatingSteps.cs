/*
 * Enumerates, per operation, the ordered calculation steps as ulong-backed enums. Each enum starts
 * at 0 and ends with a Total member whose value equals the number of real steps before it.
 */
namespace Ralsalia.Desktop.Service
{
    public class CalculatingSteps
    {
        public enum DownloadBaseImage : ulong
        {
            GatherIngredients = 0,
            CalculateMWins,
            CalculateManifests,
            Delta,
            CalculateHardLinks,
            CalculatePrefetch,

            /// <summary>
            /// Total is 6 here, because six steps precede it. It is a count, not a step.
            /// </summary>
            Total
        }

        public enum RestoreUserData : ulong
        {
            GatherIngredients = 0,
            CalculateManifests,
            SelectPrefetch,

            Total
        }

        public enum Restore : ulong
        {
            GatherIngredients = 0,
            CalcSievedManifest,
            Delta,
            HardLinks,
            CalcNewLocal,
            SelectPrefetch,
            PruneManifest,

            Total
        }

        public enum Rebase : ulong
        {
            GatherIngredients = 0,
            GetBiIngredients,
            Sieve,
            NewLocal,
            Delta,
            HardLinks,
            ExtractBiManifest,
            SelectPrefetch,

            Total
        }

        public enum Migration : ulong
        {
            GatherIngredients = 0,
            HardLinks,
            PrefetchManifest,

            Total
        }

        public enum Upload : ulong
        {
            MarkForBi = 0,
            Delta,
            PruneEmptySignatures,
            Sum,

            Total
        }
    }
}
