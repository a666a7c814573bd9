using System;
using System.IO;
using System.Net;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Integrity;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.BaseIntegrity
{
    /// <summary>
    /// Checks the integrity of one layer as it lies on one volume (its folder of the volume's
    /// dedup file system, read through the volume's dedup index) with BaseImageIntegrityLogic, and
    /// writes what the check found as the HTML layer integrity report. The check fixes nothing:
    /// a damaged layer is captured again.
    /// </summary>
    public class LayerIntegrityReporter : IReporter, IBaseImageIntegrityOutput
    {
        private readonly IServerCommonEnvironment environment;
        private readonly string reportName;
        private readonly string user;
        private readonly string creationDate;
        private readonly ImageIdentifier layerId;
        private readonly int volumeId;
        private readonly StringBuilder body = new StringBuilder();

        public LayerIntegrityReporter(IServerCommonEnvironment environment, string reportName, string user, string creationDate, ImageIdentifier layerId, int volumeId)
        {
            this.environment = environment;
            this.reportName = reportName;
            this.user = user;
            this.creationDate = creationDate;
            this.layerId = layerId;
            this.volumeId = volumeId;
        }

        private Volume GetVolume()
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetVolume(s, volumeId));
        }

        public string GetReportParamDetails()
        {
            var util = new ElementNameUtil(environment);
            return util.BiDetails(layerId) + ", " + util.VolumeDetails(volumeId, GetVolume());
        }

        public void CreateReport(Stream fileStream, IQueueStatus queueStatus)
        {
            Volume volume = GetVolume();
            bool result = false;
            if (volume == null)
            {
                ReportRunFailure(string.Format("Volume {0} does not exist", volumeId));
            }
            else
            {
                IFileSystem layerFiles = new MountedFileSystem(environment.VolumeMounter.MountDedupFileSystem(volume), layerId.ConstructBiVersionPath());
                var opener = new CombinedFileOpener(layerFiles, environment.VolumeMounter.MountDedupIndex(volume));
                result = new BaseImageIntegrityLogic(opener, layerFiles, layerId, null, new ImageIntegrityParams(), this, (ok, lostData, lostMeta) => { }, queueStatus).Run();
            }
            string summary = string.Format(result ? Html.ReportSucceededLayerInteg : Html.ReportFailedLayerInteg, Encode(layerId.ToString()));
            string header = string.Format(Html.HeaderInfoLayerInteg, null, Encode(user), Encode(creationDate), Encode(layerId.ToString()),
                Encode(volume == null ? volumeId.ToString() : volume.Name), summary);
            var writer = new StreamWriter(fileStream, new UTF8Encoding(false));
            writer.Write(Html.PageHeader + Html.StyleHeader + Html.StyleFooter);
            writer.Write(string.Format(Html.StartBodyLayerInteg, header).Replace("{0}", Encode(reportName)));
            writer.Write(body.ToString());
            writer.Write(summary);
            writer.Write(Html.ReportFooter, VersionUtils.GetServerVersion());
            writer.Flush();
        }

        private static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        private void Add(string format, params object[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                args[i] = Encode(Convert.ToString(args[i]));
            }
            body.AppendFormat(format, args);
        }

        #region IBaseImageIntegrityOutput

        public void ReportStart(Version version, ImageIdentifier layer, bool fix)
        {
        }

        public void ReportManifestSummary(IStreamingManifest manifest, string label)
        {
            Add(Html.ManifestSummaryStructure, label, manifest.TotalFileCount, manifest.TotalFileSize, manifest.UniqueIdentifier);
        }

        public void ReportSizeMismatch(string path, long manifestSize, long fileSize)
        {
            Add(Html.SizeMismatchMessageStructure, path, manifestSize, fileSize);
        }

        public void ReportDataMismatch(string path, Signature manifestSig, Signature dataSig)
        {
            Add(Html.SigMismatchMessageStructure, "ERROR: ", "Data signature mismatch", path, manifestSig, dataSig);
        }

        public void ReportDataHeaderMismatch(string path, Signature manifestSig, Signature headerSig)
        {
            Add(Html.SigMismatchMessageStructure, "WARNING: ", "Data header signature mismatch", path, manifestSig, headerSig);
        }

        public void ReportMetaMismatch(string path, Signature manifestSig, Signature metaSig)
        {
            Add(Html.SigMismatchMessageStructure, "ERROR: ", "Meta signature mismatch", path, manifestSig, metaSig);
        }

        public void ReportGeneralNodeVerificationFailure(string message, string path)
        {
            Add(Html.GeneralMessage, message);
        }

        public void UpdateProgress(long totalFileCount)
        {
        }

        public void ReportGeneralError(string message)
        {
            Add(Html.GeneralMessage, message);
        }

        public void ReportFixError(string message, string path)
        {
            Add(Html.GeneralMessage, message);
        }

        public void ReportManifestFixed(string manifestBackupPath)
        {
            Add(Html.ManifestFixedMessageStructure, manifestBackupPath);
        }

        public void ReportResult(bool result)
        {
        }

        public void ReportRunFailure(string message)
        {
            Add(Html.GeneralMessage, message);
        }

        #endregion
    }
}
