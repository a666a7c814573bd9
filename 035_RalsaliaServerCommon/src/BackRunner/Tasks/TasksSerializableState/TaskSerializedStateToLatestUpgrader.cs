/*
 * Reads task state strings that may be in an older format and returns the current state types.
 * Each method tries the older parser first and copies its fields into the current type, with
 * defaults for fields the old format lacks. If that parser throws the expected exception, it falls
 * back to the current type's Deserialize on the same string. The exception treated as "not the old
 * format" differs per method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Server.Common.Management.Server.BackRunner.Drivers;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    public class TaskSerializedStateToLatestUpgrader
    {
        /// <summary>
        /// An InvalidOperationException from the XML read sends the data to the current key/value
        /// reader. Old data gets the default move path, and errorInCurrentCvdDetected stays false.
        /// </summary>
        public MoveCvdSerializableState SafeDeserializeMoveCvdFromPreviousVersion(string data)
        {
            try
            {
                var deserialized = XmlUtils.XmlDeserializeFromString<OldStates.MoveCvdOldSerializableState>(data);
                return
                    new MoveCvdSerializableState
                    {
                        autoSelectVolume = deserialized.AutoSelectVolume,
                        bisToClone = deserialized.BisToClone,
                        currCvdIndex = deserialized.CurrCvdIndex,
                        currCvdProgress = deserialized.CurrCvdProgress,
                        currCvdSize = deserialized.CurrCvdSize,
                        cvdIds = deserialized.CvdIds,
                        lastCopied = deserialized.LastCopied,
                        executionPath = MoveStateCode.MoveDefaultPath,
                        originalContainerState = deserialized.OriginalContainersState,
                        sourceVolumeId = deserialized.SourceVolumeId,
                        state = deserialized.CurrState,
                        targetVolumeId = deserialized.TargetVolumeId,
                        taskId = deserialized.TaskId 
                    };
            }
            catch (InvalidOperationException)
            {
                return MoveCvdSerializableState.Deserialize(data);
            }
        }

        /// <summary>
        /// CurrentFileCount and CvdFileCount become the progress and size fields, and the v3 task
        /// state is mapped through TranslateToGeneralState.
        /// </summary>
        public RemoveCvdSerializableState SafeDeserializeRemoveCvdFromPreviousVersion(string data)
        {
            try
            {
                var deserialized = v3.RemoveCvdWorkTaskState.Parse(data);
                return
                    new RemoveCvdSerializableState
                    {
                        currCvdIndex = deserialized.CvdIndex,
                        currCvdProgress = deserialized.CurrentFileCount,
                        currCvdSize = deserialized.CvdFileCount,
                        cvdIds = deserialized.CvdIds.ToArray(),
                        state = TranslateToGeneralState(deserialized.CurrentState),
                        taskId = deserialized.TaskId
                    };
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException, including the one TranslateToGeneralState throws
                // for an unmapped state, propagates instead of being retried with the current
                // reader.
                throw;
            }
            catch (Exception)
            {
                // Any other exception from the v3 parse or mapping falls back to the current
                // format.
                return RemoveCvdSerializableState.Deserialize(data);
            }
        }

        /// <summary>
        /// Maps the four v3 removal states to general TaskState values; any other value throws
        /// InvalidOperationException, which the caller rethrows.
        /// </summary>
        private static TaskState TranslateToGeneralState(v3.RemoveCvdWorkTask.TaskState state)
        {
            switch (state)
            {
                case v3.RemoveCvdWorkTask.TaskState.AfterContainerDisconnect:
                    return TaskState.WaitForFlattening;
                case v3.RemoveCvdWorkTask.TaskState.NextCvd:
                    return TaskState.MoveToNextEntity;
                case v3.RemoveCvdWorkTask.TaskState.Start:
                    return TaskState.Starting;
                case v3.RemoveCvdWorkTask.TaskState.WaitForContainerDisconnect:
                    return TaskState.WaitForDevicesDisconnected;
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The obsolete loader yields one base image and one CVD list, so the result always holds
        /// exactly one assignment pair, an empty current iteration and state Starting. Only a
        /// KeyNotFoundException triggers the fallback.
        /// </summary>
        public AssignBiSerializedState SafeDeserializeAssignBiFromPreviousVersion(Environments.IDatabaseBasedEnvironment environment, string data)
        {
            try
            {
                var stateLoader = new AssignBiObsoleteSerializedState(environment);
                stateLoader.Deserialize(data);
                var state = new AssignBiSerializedState
                {
                    assignBiType = stateLoader.assignBiType,
                    assignmentPairs = new List<AssignmentData>(new[] { new AssignmentData { biid = stateLoader.baseImage.ID, cvdIds = stateLoader.cvdIds } }),
                    currentIterationCvdIds = new List<Ralsalia.Common.SerializedObjects.PvdId>(),
                    domainInfo = stateLoader.domainInfo,
                    iterationSize = stateLoader.iterationSize,
                    lastIterationCvdIds = stateLoader.lastItrCvdIds,
                    assignmentFlags = stateLoader.migrateFlags,
                    state = TaskState.Starting,
                    taskId = stateLoader.TaskID
                };
                return state;
            }
            catch (KeyNotFoundException)
            {
                //try just serializing to a latest
                return AssignBiSerializedState.Deserialize(data);
            }
        }

        /// <summary>
        /// Returns null for null or empty input. Otherwise the string is read as a DomainInfo list;
        /// if that throws InvalidOperationException, it is read as a single DomainInfo and wrapped
        /// in a one-element list.
        /// </summary>
        public IList<Ralsalia.Common.SerializedObjects.DomainInfo> SafeDeserializeDomainInfosFromPreviousVersions(string taskStateDomainInfo)
        {
            IList<Ralsalia.Common.SerializedObjects.DomainInfo> domainInfos;
            if (string.IsNullOrEmpty(taskStateDomainInfo))
            {
                domainInfos = null;
            }
            else
            {
                try
                {
                    domainInfos = XmlUtils.XmlDeserializeFromString<List<Ralsalia.Common.SerializedObjects.DomainInfo>>(taskStateDomainInfo);
                }
                catch (InvalidOperationException)//the older domain information format was a sigle domain info with the current state
                {
                    domainInfos = new List<Ralsalia.Common.SerializedObjects.DomainInfo> { XmlUtils.XmlDeserializeFromString<Ralsalia.Common.SerializedObjects.DomainInfo>(taskStateDomainInfo) };
                }
            }
            return domainInfos;
        }

        /// <summary>
        /// Only the task id, folder, folder-structure flag and source root come from the old
        /// format. Everything else is reset: no last copied item, a null logical id, zero imported
        /// count, an empty bad-path list, the current UTC time and state Starting.
        /// </summary>
        public ImportDriversSerializedState SafeDeserializeImportDriversFromPreviousVersion(string data)
        {
            try
            {
                var deserialized = ImportDriversTaskState.Parse(data);
                return
                    new ImportDriversSerializedState
                    {
                        executionPath = MoveStateCode.MoveDefaultPath,
                        state = TaskState.Starting,
                        taskId = new Ralsalia.Common.SerializedObjects.TaskId(deserialized.taskId),
                        folderId = deserialized.folderId,
                        keepFolderStructure = deserialized.keepFolderStructure,
                        sourceRoot = deserialized.sourceRoot,
                        importTimeStamp = DateTime.UtcNow,
                        lastCopied = null,
                        logicalId = Ralsalia.Common.Signatures.Signature.NullSignature,
                        numOfImportedInfs = 0,
                        badInfPaths = new List<string>()
                    };
            }
            catch (Exception)
            {
                // Any exception from the old parser, not only a format error, sends the data to
                // the current reader.
                return ImportDriversSerializedState.Deserialize(data);
            }
        }
    }
}
