using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    /// <summary>
    /// Reads the state of an assign-BI task saved before tasks could assign several base images:
    /// one base image (by id, loaded from the database) for all its CVDs. Data without the
    /// single image id is not of that format, and reading it throws KeyNotFoundException.
    /// </summary>
    public class AssignBiObsoleteSerializedState
    {
        private readonly IDatabaseBasedEnvironment environment;

        public AssignBiType assignBiType;
        public BaseImage baseImage;
        public List<PvdId> cvdIds;
        public string domainInfo;
        public int iterationSize;
        public List<PvdId> lastItrCvdIds;
        public AssignBiFlags migrateFlags;

        public AssignBiObsoleteSerializedState(IDatabaseBasedEnvironment environment)
        {
            this.environment = environment;
        }

        public TaskId TaskID { get; private set; }

        public void Deserialize(string data)
        {
            IDictionary<string, string> parameters = SimpleSerializer.DecodeParameters(data);
            int baseImageId = int.Parse(parameters["BaseImageId"]);
            TaskID = string.IsNullOrEmpty(parameters["TaskId"]) ? null : TaskId.Parse(parameters["TaskId"]);
            assignBiType = (AssignBiType)int.Parse(parameters["AssignBiType"]);
            cvdIds = ParseCvdIds(parameters["CvdIds"]);
            lastItrCvdIds = ParseCvdIds(parameters["LastIterationCvdIds"]);
            domainInfo = parameters["DomainInfo"];
            iterationSize = int.Parse(parameters["IterationSize"]);
            migrateFlags = new AssignBiFlags
            {
                DownloadOnly = bool.Parse(parameters["DownloadOnly"]),
                KeepDomainInfo = bool.Parse(parameters["KeepDomainInfo"]),
                Migrate = bool.Parse(parameters["Migrate"])
            };
            baseImage = environment.Storage.RunQuery(s => s.Get<BaseImage>(baseImageId));
        }

        private static List<PvdId> ParseCvdIds(string list)
        {
            return string.IsNullOrEmpty(list) ? new List<PvdId>() : SimpleSerializer.FromString(list).Select(PvdId.Parse).ToList();
        }
    }
}
