/*
 * Round-trips a task through a string: Serialize produces it and Deserialize restores from it.
 */
namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface ITaskLoader
    {
        void Deserialize(string data);

        string Serialize();
    }
}
