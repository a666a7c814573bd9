/*
 * Saves and restores one step of a light data-integrity check: the current CVD id, the last copied
 * item, the last scan and upload times and an integrity flag, on top of the common task
 * parameters. A null time is written as DateTime.MinValue in a fixed pattern with the invariant
 * culture and is turned back into null on read. So a real MinValue cannot be told apart from null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    public class LightDataIntegritySerializableState : TaskSerializableState
    {
        const string KeyCvdId = "CvdId";
        const string KeyLastCopied = "LastCopied";
        const string KeyLastScanTime = "LastScanTime";
        const string KeyLastUploadTime = "LastUploadTime";
        const string KeyDeltaIsIntegral = "LastDeltaIsIntegral";

        public IList<PvdId> cvdIds;

        public PvdId cvdId;
        public int loopIndex;
        public string lastCopied;
        public DateTime? lastScanTime;
        public DateTime? lastUploadTime;
        public bool deltaIsIntegral;

        public override string Serialize()
        {
            var commonParameters = GetCommonParameters();
            commonParameters.Add(KeyCvdId, cvdId);
            commonParameters.Add(KeyLastCopied, lastCopied);
            // The T and Z in the pattern are literal characters, and the value is written as it
            // is, with no conversion to UTC; seven fractional digits keep full tick precision.
            commonParameters.Add(KeyLastScanTime, (lastScanTime ?? DateTime.MinValue).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture));
            commonParameters.Add(KeyLastUploadTime, (lastUploadTime ?? DateTime.MinValue).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture));
            commonParameters.Add(KeyDeltaIsIntegral, deltaIsIntegral);
            return SimpleSerializer.EncodeParameters(commonParameters);
        }

        public static LightDataIntegritySerializableState Deserialize(string serializedData)
        {
            var deserializedObject = new LightDataIntegritySerializableState();
            var versionParameters = deserializedObject.DeserializeCommon(serializedData);
            // An empty CvdId value gives a null cvdId.
            deserializedObject.cvdId = string.IsNullOrEmpty(versionParameters[KeyCvdId]) ? null : PvdId.Parse(versionParameters[KeyCvdId]);
            deserializedObject.lastCopied = string.IsNullOrEmpty(versionParameters[KeyLastCopied]) ? null : versionParameters[KeyLastCopied];
            // Parsing uses the same exact pattern and the invariant culture, so text in any other
            // shape throws FormatException.
            deserializedObject.lastScanTime = DateTime.ParseExact(versionParameters[KeyLastScanTime], "yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            deserializedObject.lastUploadTime = DateTime.ParseExact(versionParameters[KeyLastUploadTime], "yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

            // Undoes the null mapping from Serialize: null is written as
            // 0001-01-01T00:00:00.0000000Z, parses back to MinValue, and is set to null here.
            if (deserializedObject.lastScanTime == DateTime.MinValue)
            {
                deserializedObject.lastScanTime = null;
            }
            if (deserializedObject.lastUploadTime == DateTime.MinValue)
            {
                deserializedObject.lastUploadTime = null;
            }
            // There is no default here, so the stored value must be valid boolean text.
            deserializedObject.deltaIsIntegral = bool.Parse(versionParameters[KeyDeltaIsIntegral]);

            return deserializedObject;
        }
    }
}
