using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Integrity;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.BaseIntegrity
{
    /// <summary>
    /// Checks the integrity of one CVD and writes what the check found as a CVD integrity report
    /// (XML), which the reports store reads back as report data. With TopLayerOnly only what the
    /// CVD's last upload brought (its manifest against the last archive's) is checked. A fix mode
    /// fixes the manifest of the CVD's newest layer.
    /// </summary>
    public class CvdIntegrityReporter : IReporter, ICvdIntegrityOutput
    {
        private readonly IServerCommonEnvironment environment;
        private readonly string reportName;
        private readonly string user;
        private readonly string creationDate;
        private readonly PvdId cvdId;
        private readonly CvdIntegrityMode mode;
        private readonly bool topLayerOnly;
        private readonly List<CvdIntegrityReportMessage> messages = new List<CvdIntegrityReportMessage>();
        private string faultDetail;

        public CvdIntegrityReporter(IServerCommonEnvironment environment, string reportName, string user, string creationDate, PvdId cvdId,
            CvdIntegrityMode mode, bool topLayerOnly)
        {
            this.environment = environment;
            this.reportName = reportName;
            this.user = user;
            this.creationDate = creationDate;
            this.cvdId = cvdId;
            this.mode = mode;
            this.topLayerOnly = topLayerOnly;
        }

        public string GetReportParamDetails()
        {
            return new ElementNameUtil(environment).CvdListDetailsForCvdIntegrity(new List<PvdId> { cvdId }, mode);
        }

        public void CreateReport(Stream fileStream, IQueueStatus queueStatus)
        {
            var operations = environment.CommonStorageOperations;
            Pvd cvd = environment.Storage.RunQuery(s => operations.GetCvd(s, cvdId));
            Volume volume = environment.Storage.RunQuery(s => operations.GetVolume(s, cvdId));
            bool result = false;
            if (cvd == null || volume == null)
            {
                ReportRunFailure(string.Format("CVD {0} and/or its volume do not exist", cvdId));
            }
            else
            {
                IVolumeMounter mounter = environment.VolumeMounter;
                IFileSystem volumeFiles = mounter.MountDedupFileSystem(volume, true);
                IFlatteningFileSystem cvdFiles = environment.CvdAccessorCreator.CreateCvdAccessor(cvd, volume,
                    volumeFiles, mounter.MountDedupIndex(volume)).MachineFileSystem;
                IStreamingManifest manifest = GetManifest(cvdFiles);
                if (manifest == null)
                {
                    ReportGeneralError("ERROR: Unable to open manifest file - file not found");
                }
                else
                {
                    var headFiles = new MountedFileSystem(volumeFiles, StaticUtils.ConstructMachinePath(cvdId).ConcatPath(cvdFiles.GetHead()));
                    result = new CvdIntegrityLogic(cvdFiles.GetCombinedFileOpener(), headFiles, manifest, cvdId, mode, this, queueStatus).Run();
                }
            }
            var report = new CvdIntegrityReport
            {
                ReportName = reportName,
                UserName = user,
                CreationDate = creationDate,
                Version = VersionUtils.GetServerVersion().ToString(),
                CvdId = cvdId,
                CvdName = cvd == null ? null : cvd.Name,
                Mode = mode,
                Messages = messages.ToArray(),
                FaultDetail = faultDetail,
                Result = result
            };
            new XmlSerializer(typeof(CvdIntegrityReport)).Serialize(fileStream, report);
            fileStream.Flush();
        }

        /// <summary>
        /// Null when the CVD has no manifest (nothing was uploaded yet).
        /// </summary>
        private IStreamingManifest GetManifest(IFlatteningFileSystem cvdFiles)
        {
            IFileOpener files = cvdFiles.GetArchiveOpener(null);
            using (IFileStream stream = files.OpenFileRead(FileProperties.DiskOnly("manifest")))
            {
                if (stream == null)
                {
                    return null;
                }
            }
            IStreamingManifest current = BinaryStreamingManifest.GetBinaryStreamingManifest(files, "manifest");
            ArchiveInfo lastArchive = topLayerOnly ? cvdFiles.GetArchivedVersions().LastOrDefault() : null;
            if (lastArchive == null)
            {
                return current;
            }
            return ManifestOperations.DeltaManifest(current, BinaryStreamingManifest.GetBinaryStreamingManifest(cvdFiles.GetArchiveOpener(lastArchive), "manifest"));
        }

        #region ICvdIntegrityOutput

        public void ReportStart(Version version, PvdId pvdId, CvdIntegrityMode integrityMode)
        {
        }

        public void ReportManifestSummary(IStreamingManifest manifest, string label)
        {
            messages.Add(new ManifestSummaryMessage
            {
                Label = label,
                TotalFileCount = manifest.TotalFileCount,
                TotalFileSize = manifest.TotalFileSize,
                UniqueId = manifest.UniqueIdentifier.ToString()
            });
        }

        public void ReportSizeMismatch(string path, long manifestSize, long fileSize)
        {
            messages.Add(new SizeMismatchMessage { Path = path, ManifestSize = manifestSize, FoundSize = fileSize });
        }

        public void ReportDataMismatch(string path, Signature manifestSig, Signature dataSig)
        {
            AddMismatch(CvdIntegrityReportMessage.MessageType.DataMismatch, path, manifestSig, dataSig);
        }

        public void ReportDataHeaderMismatch(string path, Signature manifestSig, Signature headerSig)
        {
            AddMismatch(CvdIntegrityReportMessage.MessageType.DataHeaderMismatch, path, manifestSig, headerSig);
        }

        public void ReportMetaMismatch(string path, Signature manifestSig, Signature metaSig)
        {
            AddMismatch(CvdIntegrityReportMessage.MessageType.MetaMismatch, path, manifestSig, metaSig);
        }

        private void AddMismatch(CvdIntegrityReportMessage.MessageType type, string path, Signature manifestSig, Signature foundSig)
        {
            messages.Add(new SigMismatchMessage { MsgType = type, Path = path, ManifestSig = manifestSig.ToString(), FoundSig = foundSig.ToString() });
        }

        public void ReportGeneralNodeVerificationFailure(string message, string path)
        {
            AddGeneral(CvdIntegrityReportMessage.MessageType.GeneralNodeVerificationError, message);
        }

        public void UpdateProgress(long totalFileCount)
        {
        }

        public void ReportGeneralError(string message)
        {
            AddGeneral(CvdIntegrityReportMessage.MessageType.GeneralError, message);
        }

        public void ReportFixError(string message, string path)
        {
            AddGeneral(CvdIntegrityReportMessage.MessageType.FixError, message);
        }

        public void ReportManifestFixed(string manifestBackupPath)
        {
            messages.Add(new ManifestFixedMessage { ManifestBackupPath = manifestBackupPath });
        }

        public void ReportResult(bool result)
        {
        }

        public void ReportRunFailure(string message)
        {
            faultDetail = message;
            AddGeneral(CvdIntegrityReportMessage.MessageType.GeneralError, message);
        }

        private void AddGeneral(CvdIntegrityReportMessage.MessageType type, string message)
        {
            messages.Add(new GeneralMessage { MsgType = type, Message = message });
        }

        #endregion
    }
}
