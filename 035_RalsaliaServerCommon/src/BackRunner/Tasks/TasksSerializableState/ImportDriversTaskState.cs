using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    /// <summary>
    /// The state an import-drivers task saved before the current format: its task id, target
    /// folder, whether the folder structure is kept, and the source root, ";"-separated in that
    /// order. Data of another shape does not parse.
    /// </summary>
    public class ImportDriversTaskState
    {
        public int taskId;
        public FolderId folderId;
        public bool keepFolderStructure;
        public string sourceRoot;

        public static ImportDriversTaskState Parse(string data)
        {
            string[] tokens = data.Split(new[] { ';' }, 4);
            if (tokens.Length < 4)
            {
                throw new FormatException("Not an import-drivers task state: " + data);
            }
            return new ImportDriversTaskState
            {
                taskId = int.Parse(tokens[0]),
                folderId = new FolderId(int.Parse(tokens[1])),
                keepFolderStructure = bool.Parse(tokens[2]),
                sourceRoot = tokens[3]
            };
        }
    }
}
