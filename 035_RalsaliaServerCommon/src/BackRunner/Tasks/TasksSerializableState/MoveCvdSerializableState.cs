/*
 * Persists the progress of a task that moves CVDs between volumes: the current index, the CVD ids,
 * source and target volume ids, saved container states, progress and size figures, base images to
 * clone and two flags. Serialize writes these after the common parameters. Deserialize reads them
 * back and turns empty list values into empty arrays. TaskSerializedStateToLatestUpgrader also
 * builds this type from the XML-based MoveCvdOldSerializableState.
 */
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    public class MoveCvdSerializableState : TaskSerializableState
    {
        const string KeyCurrCvdIndex = "CurrCvdIndex";
        const string KeyCvdIds = "CvdIds";
        const string KeySourceVolumeId = "SourceVolumeId";
        const string KeyTargetVolumeId = "TargetVolumeId";
        const string KeyOriginalContainerState = "OriginalContainerState";
        const string KeyLastCopied = "LastCopied";
        const string KeyCurrCvdProgress = "CurrCvdProgress";
        const string KeyCurrCvdSize = "CurrCvdSize";
        const string KeyBisToClone = "BisToClone";
        const string KeyAutoSelectVolume = "AutoSelectVolume";
        const string KeyErrorDetected = "ErrorInCvdDetected";

        public int currCvdIndex;
        public PvdId[] cvdIds;
        public int sourceVolumeId;
        public int targetVolumeId;
        public DeviceState[] originalContainerState;
        public string lastCopied;
        public long currCvdProgress;
        public long currCvdSize;
        public ImageIdentifier[] bisToClone;
        public bool autoSelectVolume;
        public bool errorInCurrentCvdDetected;

        public override string Serialize()
        {
            var commonParameters = GetCommonParameters();
            commonParameters.Add(KeyCurrCvdIndex, currCvdIndex);
            // A null id array is written as null; on read, both null and empty values give an
            // empty array, so null does not survive a round trip.
            commonParameters.Add(KeyCvdIds, cvdIds == null ? null : SimpleSerializer.ToString(cvdIds));
            commonParameters.Add(KeySourceVolumeId, sourceVolumeId);
            commonParameters.Add(KeyTargetVolumeId, targetVolumeId);
            // A null or empty originalContainerState array is stored as null and reads back as an empty array.
            commonParameters.Add(KeyOriginalContainerState, originalContainerState == null || originalContainerState.Length < 1 ? null : SimpleSerializer.ToString(originalContainerState));
            commonParameters.Add(KeyLastCopied, lastCopied);
            commonParameters.Add(KeyCurrCvdProgress, currCvdProgress);
            commonParameters.Add(KeyCurrCvdSize, currCvdSize);
            // Follows the same rule as originalContainerState: null or zero length is stored as
            // null and reads back as an empty array.
            commonParameters.Add(KeyBisToClone, bisToClone == null || bisToClone.Length < 1 ? null : SimpleSerializer.ToString(bisToClone));
            commonParameters.Add(KeyAutoSelectVolume, autoSelectVolume);
            commonParameters.Add(KeyErrorDetected, errorInCurrentCvdDetected);

            return SimpleSerializer.EncodeParameters(commonParameters);
        }

        public static MoveCvdSerializableState Deserialize(string serializedData)
        {
            var deserializedObject = new MoveCvdSerializableState();
            var versionParameters = deserializedObject.DeserializeCommon(serializedData);
            // The index, volume ids, progress, size and autoSelectVolume have no defaults and are
            // parsed directly, so their values must be valid numbers and booleans.
            deserializedObject.currCvdIndex = int.Parse(versionParameters[KeyCurrCvdIndex]);
            deserializedObject.cvdIds = string.IsNullOrEmpty(versionParameters[KeyCvdIds]) ? new PvdId[0] : SimpleSerializer.FromString(versionParameters[KeyCvdIds]).Select(PvdId.Parse).ToArray();
            deserializedObject.sourceVolumeId = int.Parse(versionParameters[KeySourceVolumeId]);
            deserializedObject.targetVolumeId = int.Parse(versionParameters[KeyTargetVolumeId]);
            // Each element is parsed with its type's own Parse, so that method must accept the
            // text SimpleSerializer.ToString produced for it.
            deserializedObject.originalContainerState = string.IsNullOrEmpty(versionParameters[KeyOriginalContainerState]) ? new DeviceState[0] : SimpleSerializer.FromString(versionParameters[KeyOriginalContainerState]).Select(DeviceState.Parse).ToArray();
            deserializedObject.lastCopied = string.IsNullOrEmpty(versionParameters[KeyLastCopied]) ? null : versionParameters[KeyLastCopied];
            deserializedObject.currCvdProgress = long.Parse(versionParameters[KeyCurrCvdProgress]);
            deserializedObject.currCvdSize = long.Parse(versionParameters[KeyCurrCvdSize]);
            deserializedObject.bisToClone = string.IsNullOrEmpty(versionParameters[KeyBisToClone]) ? new ImageIdentifier[0] : SimpleSerializer.FromString(versionParameters[KeyBisToClone]).Select(ImageIdentifier.Parse).ToArray();
            deserializedObject.autoSelectVolume = bool.Parse(versionParameters[KeyAutoSelectVolume]);
            // Only this flag tolerates a missing key: ContainsKey short-circuits before bool.Parse
            // and gives false.
            deserializedObject.errorInCurrentCvdDetected = versionParameters.ContainsKey(KeyErrorDetected) && bool.Parse(versionParameters[KeyErrorDetected]);

            return deserializedObject;
        }
    }
}
