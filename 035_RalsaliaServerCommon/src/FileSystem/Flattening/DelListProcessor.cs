using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.BackRunner;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// Applies a newer layer's deletion list to the base layer it is flattened into: each listed
    /// path is deleted from the base, and the list is then kept on the base (merged with the base's
    /// own) so that the layers below stay hidden; flattening into the first layer keeps none, as
    /// nothing lies below it. The count of paths done is saved after each one, so a run that is
    /// stopped resumes after the last path it deleted. The newer layer's list is consumed.
    /// </summary>
    public class DelListProcessor
    {
        public interface IPathDeleter
        {
            void DeletePath(string path, IQueueStatus queueStatus, ITaskBound iterativeBound);
        }

        private readonly IFileSystem fileSystem;
        private readonly IPathDeleter pathDeleter;
        private readonly string baseDelListPath;
        private readonly string workDelListPath;
        private readonly string baseDelListTmpPath;
        private readonly string processStatePath;

        public DelListProcessor(IFileSystem fileSystem, IPathDeleter pathDeleter, string baseDelListPath, string workDelListPath,
            string baseDelListTmpPath, string processStatePath)
        {
            this.fileSystem = fileSystem;
            this.pathDeleter = pathDeleter;
            this.baseDelListPath = baseDelListPath;
            this.workDelListPath = workDelListPath;
            this.baseDelListTmpPath = baseDelListTmpPath;
            this.processStatePath = processStatePath;
        }

        public void Run(bool flattenToFirst, IQueueStatus queueStatus, ITaskBound taskBound)
        {
            if (!fileSystem.Exists(FileProperties.DiskOnly(workDelListPath)))
            {
                return;
            }
            IList<string> workPaths = ReadList(workDelListPath);
            int done = ReadProcessState();
            for (int i = done; i < workPaths.Count; i++)
            {
                queueStatus.ThrowIfShouldStop();
                if (taskBound != null && taskBound.TaskShouldStop())
                {
                    throw new TaskStoppedException();
                }
                pathDeleter.DeletePath(workPaths[i], queueStatus, taskBound);
                WriteProcessState(i + 1);
            }
            if (flattenToFirst)
            {
                fileSystem.DeleteFile(FileProperties.DiskOnly(baseDelListPath));
            }
            else
            {
                var merged = new List<string>(ReadList(baseDelListPath));
                merged.AddRange(workPaths);
                WriteList(baseDelListTmpPath, merged);
                fileSystem.DeleteFile(FileProperties.DiskOnly(baseDelListPath));
                fileSystem.MoveFile(FileProperties.DiskOnly(baseDelListTmpPath), baseDelListPath);
            }
            fileSystem.DeleteFile(FileProperties.DiskOnly(workDelListPath));
            fileSystem.DeleteFile(FileProperties.DiskOnly(processStatePath));
        }

        /// <summary>
        /// A list cut short while it was written cannot say what the layer deleted.
        /// </summary>
        private IList<string> ReadList(string path)
        {
            var paths = new List<string>();
            if (!fileSystem.Exists(FileProperties.DiskOnly(path)))
            {
                return paths;
            }
            using (var reader = new DelListReader(fileSystem.OpenFileRead(FileProperties.DiskOnly(path))))
            {
                for (string next = reader.ReadNextPath(); next != null; next = reader.ReadNextPath())
                {
                    paths.Add(next);
                }
                if (reader.IsCorrupted)
                {
                    throw new DelListCorruptedException(path);
                }
            }
            return paths;
        }

        private void WriteList(string path, IEnumerable<string> paths)
        {
            using (IFileStream stream = fileSystem.CreateFile(FileProperties.DiskOnly(path)))
            {
                foreach (string deleted in paths)
                {
                    DeleteMarker.WriteRecord(stream, deleted);
                }
                DeleteMarker.WriteEnd(stream);
            }
        }

        private int ReadProcessState()
        {
            if (!fileSystem.Exists(FileProperties.DiskOnly(processStatePath)))
            {
                return 0;
            }
            using (IFileStream stream = fileSystem.OpenFileRead(FileProperties.DiskOnly(processStatePath)))
            {
                var buffer = new byte[32];
                int read = stream.Read(buffer, 0, buffer.Length);
                return int.Parse(Encoding.ASCII.GetString(buffer, 0, read));
            }
        }

        private void WriteProcessState(int done)
        {
            using (IFileStream stream = fileSystem.OpenFile(FileProperties.DiskOnly(processStatePath), FileMode.Create, FileAccess.Write))
            {
                byte[] text = Encoding.ASCII.GetBytes(done.ToString());
                stream.Write(text, 0, text.Length);
            }
        }
    }
}
