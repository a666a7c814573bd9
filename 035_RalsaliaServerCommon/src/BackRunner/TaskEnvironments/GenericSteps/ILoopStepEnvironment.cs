namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.GenericSteps
{
    public interface ILoopStepEnvironment : IStepServerCommonEnvironment
    {
        /// <summary>
        /// Afterthought returns an offset, not a new index, so the next index is LoopIndex plus it;
        /// for example, 3 and 2 give 5.
        /// </summary>
        int LoopIndex { get; set; }

        /// <summary>
        /// An initialize for the loop, will be called before every loop
        /// </summary>
        /// <returns>The new value of the loop, used for Jumps only (yet)</returns>
        int Initialize();

        ///<summary>
        /// A check on the loop condition.
        ///</summary>
        void CheckCondition(int index);

        /// <summary>
        /// Calculates the next index of the loop
        /// </summary>
        /// <returns>An offset to advance the index </returns>
        int Afterthought(int index);
    }
}
