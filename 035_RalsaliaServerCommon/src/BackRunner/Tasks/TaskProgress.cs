namespace Ralsalia.Server.Common.BackRunner.Tasks
{
    /// <summary>
    /// Shows a state's progress text and value as they are.
    /// </summary>
    public class TaskProgress : ITaskProgressFormater
    {
        public string FormatProgressString(string progressString)
        {
            return progressString;
        }

        public int FormatProgressCounter(int progressCounter)
        {
            return progressCounter;
        }

        public int FormatProgressCounter(int startProgressCounter, int endProgressCounter)
        {
            return startProgressCounter;
        }
    }
}
