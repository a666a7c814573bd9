/*
 * Holds the resumable state of a driver import and converts it to and from the shared key/value
 * encoding. Serialize adds eleven fields after the common parameters. Deserialize restores them
 * after DeserializeCommon; most fields fall back to a default when their stored value is empty,
 * and the last two when their key is absent, so states carrying fewer keys still load.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    public class ImportDriversSerializedState : TaskSerializableState
    {
        const string KeyLastCopied = "LastCopied";
        const string KeySourceRoot = "SourceRoot";
        const string KeyFolderId = "FolderId";
        const string KeyKeepFolderStructure = "KeepFolderStructure";
        const string KeyLogicalId = "LogicalId";
        const string KeyLogicalBasePath = "LogicalBasePath";
        const string KeyImportTimeStamp = "ImportTimeStamp";
        const string KeyTotalInfCount = "TotalInfCount";
        const string KeyCurrInfCount = "CurrInfCount";
        const string KeyCurrImportedInfs = "CurrImportedInfs";
        const string KeyCurrBadInfPaths = "CurrBadInfPaths";

        public string lastCopied;
        public string sourceRoot;
        public FolderId folderId;
        public bool keepFolderStructure;
        public Signature logicalId;
        public string logicalBasePath;
        public DateTime importTimeStamp;
        public long totalInfCount;
        public long currInfCount;
        /// <summary>
        /// numOfImportedInfs is stored under the key CurrImportedInfs and badInfPaths under
        /// CurrBadInfPaths, so field and key names differ.
        /// </summary>
        public long numOfImportedInfs;
        public List<string> badInfPaths;

        public ImportDriversSerializedState()
        {
        }

        public override string Serialize()
        {
            var commonParameters = GetCommonParameters();
            commonParameters.Add(KeyLastCopied, lastCopied);
            commonParameters.Add(KeySourceRoot, sourceRoot);
            commonParameters.Add(KeyFolderId, folderId);
            commonParameters.Add(KeyKeepFolderStructure, keepFolderStructure);
            // logicalId is written in its normalized string form; on read, a non-empty value goes
            // to the Signature constructor.
            commonParameters.Add(KeyLogicalId, logicalId.ToNormalizedString());
            commonParameters.Add(KeyLogicalBasePath, logicalBasePath);
            commonParameters.Add(KeyImportTimeStamp, importTimeStamp);
            commonParameters.Add(KeyTotalInfCount, totalInfCount);
            commonParameters.Add(KeyCurrInfCount, currInfCount);
            commonParameters.Add(KeyCurrImportedInfs, numOfImportedInfs);
            commonParameters.Add(KeyCurrBadInfPaths, SimpleSerializer.ToString(badInfPaths));

            return SimpleSerializer.EncodeParameters(commonParameters);
        }

        public static ImportDriversSerializedState Deserialize(string serializedData)
        {
            var deserialized = new ImportDriversSerializedState();
            var versionParameters = deserialized.DeserializeCommon(serializedData);
            // An empty lastCopied reads back as null, but an empty sourceRoot reads back as
            // string.Empty, so the two string fields have different empty defaults.
            deserialized.lastCopied = string.IsNullOrEmpty(versionParameters[KeyLastCopied]) ? null : versionParameters[KeyLastCopied];
            deserialized.sourceRoot = string.IsNullOrEmpty(versionParameters[KeySourceRoot]) ? string.Empty : versionParameters[KeySourceRoot];
            // A non-empty folder id must parse as an int before FolderId.Parse; an empty value
            // gives a null folderId.
            deserialized.folderId = string.IsNullOrEmpty(versionParameters[KeyFolderId]) ? null : FolderId.Parse(int.Parse(versionParameters[KeyFolderId]));
            // A missing or empty value counts as false.
            deserialized.keepFolderStructure = !string.IsNullOrEmpty(versionParameters[KeyKeepFolderStructure]) && bool.Parse(versionParameters[KeyKeepFolderStructure]);
            deserialized.logicalId = string.IsNullOrEmpty(versionParameters[KeyLogicalId]) ? Signature.NullSignature : new Signature(versionParameters[KeyLogicalId]);
            // logicalBasePath becomes null only when it is empty and no logical id was restored;
            // with a real logical id, an empty path is kept as stored.
            deserialized.logicalBasePath = string.IsNullOrEmpty(versionParameters[KeyLogicalBasePath]) && deserialized.logicalId.Equals(Signature.NullSignature) ? null : versionParameters[KeyLogicalBasePath];
            // A non-empty value is read with DateTime.Parse under the current culture; an empty
            // one gives DateTime.MinValue.
            deserialized.importTimeStamp = string.IsNullOrEmpty(versionParameters[KeyImportTimeStamp]) ? DateTime.MinValue : DateTime.Parse(versionParameters[KeyImportTimeStamp]);
            deserialized.totalInfCount = string.IsNullOrEmpty(versionParameters[KeyTotalInfCount]) ? 0 : long.Parse(versionParameters[KeyTotalInfCount]);
            deserialized.currInfCount = string.IsNullOrEmpty(versionParameters[KeyCurrInfCount]) ? 0 : long.Parse(versionParameters[KeyCurrInfCount]);
            // These two keys are tested with ContainsKey rather than for emptiness, so a present
            // but empty value still goes to long.Parse or FromString.
            deserialized.numOfImportedInfs = !versionParameters.ContainsKey(KeyCurrImportedInfs) ? 0L : long.Parse(versionParameters[KeyCurrImportedInfs]);
            deserialized.badInfPaths = !versionParameters.ContainsKey(KeyCurrBadInfPaths) ? new List<string>() : new List<string>(SimpleSerializer.FromString(versionParameters[KeyCurrBadInfPaths]));

            return deserialized;
        }
    }
}
