using System;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Pre-commit cleanup of driver services, root devices and ACPI devices that fail validation
    /// against the old and new manifests.
    /// </summary>
    public class BadDriverCleanupShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BadDriverCleanupShim));

        private string loadedMergedSystemHive;
        private string loadedOrigSystemHive;
        private string loadedMergedSoftwareHive;
        
        private IStreamingManifest oldMachineManifest;
        private IStreamingManifest newLocalManifest;
        private CommitParameters commitParameters;
        
        public void OnPreCommit(CommitParameters commitParameters)
        {
            logger.DebugFormat("OnPreCommit {0}", commitParameters.Operation);
            Go(commitParameters);
        }

        private IStreamingManifest OldManifest()
        {
            // On rollback, the image being rolled away from is the manifest to compare against.
            if (commitParameters.Operation == CommitOperation.Restore)
            {
                return commitParameters.ManifestCatalog.ImageIngredients.NewImage.Manifest;
            }

            return commitParameters.ManifestCatalog.OldMachineManifest;
        }

        private void Go(CommitParameters commitParameters)
        {
            Initialize(commitParameters);

            logger.InfoFormat("Regular cleanup");
            Boolean isXpOs = T.Self.IsXpHive(loadedMergedSoftwareHive);
			// CleanupPredicate reads the fields set by Initialize, so Initialize must run first.
			T.Self.CleanAllBuses(commitParameters, CleanupPredicate, isXpOs, commitParameters.PivotDrafter);
            T.Self.CleanRootDevices(commitParameters.Operation, loadedMergedSystemHive, loadedMergedSoftwareHive);
            T.Self.CleanAcpiDevices(commitParameters.Operation, loadedMergedSystemHive, loadedMergedSoftwareHive);
        }

        private void Initialize(CommitParameters commitParameters)
        {
            this.commitParameters = commitParameters;
            loadedMergedSystemHive = commitParameters.LoadedMergedSystemHive;
            loadedOrigSystemHive = commitParameters.LoadedOrigSystemHive;
            loadedMergedSoftwareHive = commitParameters.LoadedMergedSoftwareHive;

            newLocalManifest = T.Self.ConvertManifest(commitParameters.ManifestCatalog.NewLocalManifest);
            oldMachineManifest = T.Self.ConvertManifest(OldManifest());
        }

        private bool CleanupPredicate(string serviceName, string classInstancePath, bool isFilter, string deviceClass)
        {
            // Outside image operations no bus device is cleaned.
            if (!commitParameters.IsImageOperation())
            {
                return false;
            }

            return ValidateService(serviceName, isFilter);
        }

	    public static bool NetworkOnlyCleanPredicate(string serviceName, string classInstancePath, bool isFilter, string deviceClass)
	    {
	        return string.Compare(deviceClass, "Net", System.StringComparison.OrdinalIgnoreCase) == 0;
	    }

	    private bool ValidateService(String serviceName, Boolean isFilter)
        {
            IPreCommitReport report = new PreCommitReport();
            // Filter drivers are checked without the old machine manifest. Returning true, meaning
            // the service has errors, selects it for cleanup.
            T.Self.ValidateService("", serviceName, loadedMergedSystemHive, loadedOrigSystemHive, (isFilter ? null : oldMachineManifest), newLocalManifest, report, ManifestAttributes.Driver);
            return report.ContainsErrors();
        }
    }
}
