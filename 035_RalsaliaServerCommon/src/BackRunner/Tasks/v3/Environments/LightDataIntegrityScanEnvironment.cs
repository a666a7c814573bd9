/*
 * Backs a light integrity scan of a single Cvd, checking data in the manifest delta since the last
 * scanned archive with a DataExistenceChecker. Two custom actions bracket the scan. First,
 * SavePreIntegrityCheckData records the Cvd's upload time and the archive matching its last scan.
 * Next, the Scanner property builds a scanner over the delta between the reference manifest and
 * that archive's manifest. Finally, InterpretIntegrityScanResults writes the outcome to the
 * database. The recorded upload time and archive time let that last step detect that the Cvd
 * changed in between, in which case LastScanTime is not updated. The volume and the file system
 * are opened lazily and cached per instance.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    public class LightDataIntegrityScanEnvironment : StepExecutionEventHandler, IScannerEnvironment,
                                                     IRunCustomActionStepEnvironment
    {
        const bool FallThrough = true;
        /// <summary>
        /// Null until Deserialize runs. OnScanComplete writes the scan result into it, so the
        /// result is carried with the serialized task until InterpretIntegrityScanResults reads it.
        /// </summary>
        LightDataIntegritySerializableState taskState;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(LightDataIntegrityScanEnvironment));
        private Volume sourceVolume;
        private readonly IVolumeMounter volumeMounter;
        public LightDataIntegrityScanEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(onComplete)
        {
            ServerCommonEnvironment = serverCommonEnvironment;
            volumeMounter = serverCommonEnvironment.VolumeMounter;
        }

        public void Deserialize(string data)
        {
            taskState = LightDataIntegritySerializableState.Deserialize(data);
        }

        public string Serialize()
        {
            return taskState.Serialize();
        }

        public TaskId TaskId { get { return taskState.taskId; } }
        public TaskState State { get { return taskState.state; } set { taskState.state = value; } }

       
        public IServerCommonEnvironment ServerCommonEnvironment { get; private set; }

        PvdId CvdId
        {
            get
            {
                return taskState.cvdId;
            }
        }

        public string OnStartingStepMessage
        {
            get { return null; }
        }

        public string OnSuccessMessage
        {
            get { return null; }
        }


        /// <summary>
        /// Maps the two custom-action states to their handlers. CustomAction indexes this
        /// dictionary by the current State, so running the custom action in any other state throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly IDictionary<TaskState, Action<LightDataIntegrityScanEnvironment>> customStepAction;
        static Action<LightDataIntegrityScanEnvironment> bol, bom;

        static LightDataIntegrityScanEnvironment()
        {
            customStepAction = new Dictionary<TaskState, Action<LightDataIntegrityScanEnvironment>>();
                customStepAction.Add(TaskState.SaveCvdProperties, (obj) => { obj.SavePreIntegrityCheckData();});
                customStepAction.Add(TaskState.CheckConditions, (obj) => { obj.InterpretIntegrityScanResults();});
         }
        
        /// <summary>
        /// Each call runs the handler for the current State and then returns the server
        /// environment's InProgress result.
        /// </summary>
        public Func<TaskExecutionResult> CustomAction
        {
            get
            {
                return () =>
                {
                    customStepAction[State](this);
                    return ServerCommonEnvironment.InProgress;
                };
            }
        }

        /// <summary>
        /// Reads the Cvd again on every call and throws TaskFatalException if the lookup returns
        /// null.
        /// </summary>
        private Pvd GetCvd()
        {
            var cvd = ServerCommonEnvironment.Storage.RunQuery(s => { return ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, CvdId); });
            if (cvd == null) throw new TaskFatalException(String.Format("Unable to validate pre-conditions for light integrity scan for Cvd: {0}.", CvdId));

            return cvd;
        }

        IFlatteningFileSystem ffs;

        /// <summary>
        /// Created on first use and then reused. It mounts the dedup file system and dedup index of
        /// SourceVolume and keeps the machine file system of a Cvd accessor built over them.
        /// </summary>
        private IFlatteningFileSystem FlatteningFileSystem
        {
            get
            {
                if (ffs == null)
                    ffs = ServerCommonEnvironment.CvdAccessorCreator.CreateCvdAccessor(GetCvd(), SourceVolume, volumeMounter.MountDedupFileSystem(SourceVolume, true), volumeMounter.MountDedupIndex(SourceVolume)).MachineFileSystem;
                
                return ffs;
            }
        }

        /// <summary>
        /// Returns null when no scan time was recorded. Otherwise it finds the archive again and
        /// requires that it still exists and that the Cvd's upload time still equals the saved one.
        /// Any exception, including the one thrown by that check, is caught and rethrown as the
        /// pre-condition TaskFatalException.
        /// </summary>
        [PublicForTestPurposes]
        public ArchiveInfo TryToGetLastScannedArchive()
        {
            if (!taskState.lastScanTime.HasValue) return null;
            try
            {
                var archive = GetLastScannedArchive(taskState.lastScanTime);

                if (archive == null || !taskState.lastUploadTime.HasValue || !taskState.lastUploadTime.Equals(GetCvd().LastUploadTime)) { throw new TaskFatalException(string.Format("Concurrent tasks changed Cvd: {0} structure in the middle.", CvdId)); }
                return archive;
            }
            catch (Exception)
            {
                throw new TaskFatalException(String.Format("Unable to validate pre-conditions for light integrity scan for Cvd: {0}.", CvdId));
            }
        }
  
        /// <summary>
        /// Returns the closest scanned version for a given time. The function goes over all archived versions and returns the
        /// closest one to the given time. If time is null the function return null.
        /// Non Pure!
        /// </summary>
        /// <returns>ArchiveInfo - Closest Scanned Archived version.</returns>
        private ArchiveInfo GetLastScannedArchive(DateTime? lastScanTime)
        {
            // Starts with the gap from DateTime.MinValue, which is at least as large as any gap
            // found, and keeps the archive at or before lastScanTime with the strictly smallest
            // gap. With lastScanTime 10:00 and archives at 08:00, 09:30 and 10:30, the 10:30
            // archive is skipped as later, 08:00 gives a 2 h gap and 09:30 a 30 min gap, so 09:30
            // is returned. On equal gaps the earlier-listed archive stays.
            ArchiveInfo lastScannedArchive = null;
            if (lastScanTime.HasValue)
            {
                TimeSpan archiveDiffLastScanTime = lastScanTime.Value - DateTime.MinValue;
                var archives = FlatteningFileSystem.GetArchivedVersions();
                foreach (var arch in archives)
                {                
                    if (arch.ArchiveTime <= lastScanTime
                        && lastScanTime - arch.ArchiveTime < archiveDiffLastScanTime)
                    {
                        archiveDiffLastScanTime = (TimeSpan) (lastScanTime - arch.ArchiveTime);
                        lastScannedArchive = arch;
                    }
                }
            }
            return lastScannedArchive;
        }

        /// <summary>
        /// Each read rebuilds the scanner. The reference manifest comes from
        /// GetArchiveOpener(null), and the other comes from the archive found by
        /// TryToGetLastScannedArchive, or is an empty Manifest when there is none. Only a
        /// NullReferenceException while reading manifests becomes a TaskFatalException here.
        /// </summary>
        public IIterativeScanner Scanner
        {
            get
            {
                var sa = TryToGetLastScannedArchive();

                IStreamingManifest refferenceManifest, compareToManifest;
                try
                {
                    refferenceManifest = BinaryStreamingManifest.GetBinaryStreamingManifest(FlatteningFileSystem.GetArchiveOpener(null), "manifest");
                    compareToManifest = (sa == null ? (IStreamingManifest) new Manifest() : BinaryStreamingManifest.GetBinaryStreamingManifest(FlatteningFileSystem.GetArchiveOpener(sa), "manifest"));
                }
                catch (NullReferenceException e)
                {
                    logger.Warn("Unable to create proper scanner.", e);
                    throw new TaskFatalException(String.Format("Unable to read one of the manifests for Cvd: {0}.", CvdId));
                }
                var deltaManifest = ManifestOperations.DeltaManifest(refferenceManifest, compareToManifest);
                var dynamicScanner = new DataIntegrityScanner(deltaManifest, new DataExistenceChecker(FlatteningFileSystem.GetCombinedFileOpener()), OnScanComplete);
                return new IterativeScanner(dynamicScanner, dynamicScanner, new UnboundedTaskBound());
            }
        }

        // pre-condition check
        [PublicForTestPurposes]
        public void SavePreIntegrityCheckData()
        {
            //Set the LastScanTryTime and do other pre-conditions checks.
            var cvd = ServerCommonEnvironment.Storage.RunQuery(s =>
            {
                // Stamps LastScanTryTime with the current UTC time on the Cvd read inside the
                // query.
                var cvdToScan = GetCvd();
                cvdToScan.LastScanTryTime = DateTime.UtcNow;
                return cvdToScan;
            });

            // The stored scan time is the matching archive's ArchiveTime, not the Cvd's
            // LastScanTime. Later lookups with it therefore find a zero gap to that same archive
            // while it exists. With no archive it is null, and the scanner compares against an
            // empty manifest.
            var archive = GetLastScannedArchive(cvd.LastScanTime);

            taskState.lastUploadTime = cvd.LastUploadTime;
            taskState.lastScanTime = (archive != null ? archive.ArchiveTime : (DateTime?) null);
        }

        /// <summary>
        /// Update fields in DB according to scanner results.
        /// </summary>
        [PublicForTestPurposes]
        public void InterpretIntegrityScanResults()
        {
            logger.DebugFormat("Cvd Light Integrity scan completed for Cvd: {0} with status 'data valid' = {1}", CvdId, taskState.deltaIsIntegral);

            // Recomputes the archive from the stored time so it can be compared with the saved
            // value. currentTime is taken here, before the update, and is the value written to
            // LastScanTime.
            ArchiveInfo currentlySupposedToBeLastScannedArchive = GetLastScannedArchive(taskState.lastScanTime);
            DateTime currentTime = DateTime.UtcNow;

            ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                var cvd = GetCvd();
                // LastScanTryTime is cleared whether or not the result is accepted.
                cvd.LastScanTryTime = null;
                
                // Treated as interrupted when the recorded archive is gone, when an archive with a
                // different time now matches, or when the Cvd's upload time differs from the saved
                // one. The update then returns with LastScanTime unchanged.
                if (currentlySupposedToBeLastScannedArchive == null && taskState.lastScanTime != null
                    || (currentlySupposedToBeLastScannedArchive != null
                        && !currentlySupposedToBeLastScannedArchive.ArchiveTime.Equals(taskState.lastScanTime)
                        || !(cvd.LastUploadTime.Equals(taskState.lastUploadTime))))
                { 
                    logger.DebugFormat("Cvd Light Integrity Scan was interrupted by (possibly) a side task. Cvd will be rescanned.");
                    return;
                }

                cvd.LastScanTime = currentTime;

                // A light scan that found missing data flags the Cvd through
                // MarkCvdNeedIntegrityCheck.
                if (!taskState.deltaIsIntegral)
                {
                    ServerCommonEnvironment.CommonStorageOperations.MarkCvdNeedIntegrityCheck(s, CvdId, true);
                }
            });
        }

        /// <summary>
        /// Completion callback given to DataIntegrityScanner; the flag is kept in task state for
        /// InterpretIntegrityScanResults.
        /// </summary>
        private void OnScanComplete(bool deltaIsIntegral)
        {
            taskState.deltaIsIntegral = deltaIsIntegral;
        }

        public IQueueStatus QueueStatus { get; set; }

        /// <summary>
        /// Looked up through the Cvd id and cached once found. While the lookup returns null, each
        /// read queries again and throws TaskFatalException.
        /// </summary>
        public Volume SourceVolume
        {
            get
            {
                if (sourceVolume == null) sourceVolume = ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, CvdId));
                if (sourceVolume == null) throw new TaskFatalException(String.Format("Cvd {0} and/or its volume do not exist anymore.", CvdId));
                return sourceVolume;
            }
        }

        /// <summary>
        /// Maps to lastCopied in the serialized state, so whatever is stored here is saved with the
        /// task.
        /// </summary>
        public string LastDone
        {
            get { return taskState.lastCopied; }
            set { taskState.lastCopied = value; }
        }
    }
}
