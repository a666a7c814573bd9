/*
 * Saves and restores a CVD-removal task's position in its CVD list and the progress figures for
 * the current CVD, on top of the common task parameters.
 */
using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    public class RemoveCvdSerializableState : TaskSerializableState
    {
        const string KeyCurrCvdIndex = "CurrCvdIndex";
        const string KeyCvdIds = "CvdIds";
        const string KeyCurrCvdProgress = "CurrCvdProgress";
        const string KeyCurrCvdSize = "CurrCvdSize";

        public int currCvdIndex;
        public PvdId[] cvdIds;
        public long currCvdProgress;
        public long currCvdSize;

        public override string Serialize()
        {
            var commonParameters = GetCommonParameters();
            // Set with the indexer rather than Add, so it overrides any common entry for the task
            // id; a null id is written as the invisible-task constant.
            commonParameters[KeyTaskId] = taskId ?? Ralsalia.Common.Constants.TaskIdInvisibleTask;
            commonParameters.Add(KeyCurrCvdIndex, currCvdIndex);
            commonParameters.Add(KeyCvdIds, cvdIds == null ? null : SimpleSerializer.ToString(cvdIds));
            commonParameters.Add(KeyCurrCvdProgress, currCvdProgress);
            commonParameters.Add(KeyCurrCvdSize, currCvdSize);

            return SimpleSerializer.EncodeParameters(commonParameters);
        }

        public static RemoveCvdSerializableState Deserialize(string serializedData)
        {
            var deserialized = new RemoveCvdSerializableState();
            var versionParameters = deserialized.DeserializeCommon(serializedData);
            deserialized.currCvdIndex = int.Parse(versionParameters[KeyCurrCvdIndex]);
            // A null or empty stored list gives an empty array.
            deserialized.cvdIds = string.IsNullOrEmpty(versionParameters[KeyCvdIds]) ? new PvdId[0] : SimpleSerializer.FromString(versionParameters[KeyCvdIds]).Select(PvdId.Parse).ToArray();
            deserialized.currCvdProgress = long.Parse(versionParameters[KeyCurrCvdProgress]);
            deserialized.currCvdSize = long.Parse(versionParameters[KeyCurrCvdSize]);
            // Reverses the substitution in Serialize, so a null task id survives the round trip.
            if (deserialized.taskId.Equals(Constants.TaskIdInvisibleTask))
            {
                deserialized.taskId = null;
            }

            return deserialized;
        }
    }
}
