/*
 * Fixed steps with the explicit values 0, 1 and 2.
 */
namespace Ralsalia.Desktop.Service
{
    public enum IgnitionStep
    {
        RebuildCatroot2 = 0,
        WaitForPnp = 1,
        PostScripts = 2,
        /// <summary>
        /// Equals the number of steps above it, so adding a step with value 3 means raising this to
        /// 4.
        /// </summary>
        FixedIgnitionStepsCount = 3 // Must be last
    }
}
