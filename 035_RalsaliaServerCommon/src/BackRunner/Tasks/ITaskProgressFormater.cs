/*
 * Declares reshaping of a task's progress text and counters, with an overload taking both start
 * and end counters.
 */
namespace Ralsalia.Server.Common.BackRunner.Tasks {
    public interface ITaskProgressFormater {
        string FormatProgressString(string progressString);

        int FormatProgressCounter(int progressCounter);

        int FormatProgressCounter(int startProgressCounter, int endProgressCounter);
    }
}
