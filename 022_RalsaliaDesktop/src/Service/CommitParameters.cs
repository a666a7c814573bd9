/*
 * Bundles what a commit step needs: the kind of operation, the names of several loaded system and
 * software registry hives (merged, original, new and old base image, and change set), the manifest
 * catalog, a path translator, a pivot drafter, a report and a collection of needed hints. Every
 * member can be set except HintsNeeded, which is fixed at construction. Two queries classify the
 * operation: whether it deploys an image and whether it streams content.
 */
namespace Ralsalia.Desktop.Service
{
    using System.Collections.Generic;

    using Ralsalia.Desktop.Common;

    public class CommitParameters
    {
        public CommitParameters()
        {
            // The default constructor starts with an empty hint list, so HintsNeeded is not null
            // here.
            this.HintsNeeded = new List<string>();
        }

        /// <summary>
        /// loadedNewBiSoftwareHive comes before loadedOrigSoftwareHive in the argument list, and
        /// the system hive arguments differ from the property order too, so positional callers must
        /// follow this parameter order. The hint collection is stored as given.
        /// </summary>
        public CommitParameters(
            CommitOperation operation,
            string loadedMergedSystemHive,
            string loadedOrigSystemHive,
            string loadedMergedSoftwareHive,
            string loadedNewBiSoftwareHive,
            string loadedOrigSoftwareHive,
            string loadedNewBiSystemHive,
            string loadedOldBiSystemHive,
            string loadedChangesetSystemHive,
            string loadedChangesetSoftwareHive,
            IManifestCatalog manifestCatalog,
            IPathTranslator futurePathTranslator,
            IPivotDrafter pivotDrafter,
            IPreCommitReport report,
            ICollection<string> hintsNeeded)
        {
            this.Operation = operation;
            this.LoadedMergedSystemHive = loadedMergedSystemHive;
            this.LoadedOrigSystemHive = loadedOrigSystemHive;
            this.LoadedMergedSoftwareHive = loadedMergedSoftwareHive;
            this.LoadedOrigSoftwareHive = loadedOrigSoftwareHive;
            this.LoadedNewBiSoftwareHive = loadedNewBiSoftwareHive;
            this.LoadedNewBiSystemHive = loadedNewBiSystemHive;
            this.LoadedOldBiSystemHive = loadedOldBiSystemHive;
            this.LoadedChangesetSystemHive = loadedChangesetSystemHive;
            this.LoadedChangesetSoftwareHive = loadedChangesetSoftwareHive;
            this.ManifestCatalog = manifestCatalog;
            this.FuturePathTranslator = futurePathTranslator;
            this.PivotDrafter = pivotDrafter;
            this.Report = report;
            this.HintsNeeded = hintsNeeded;
        }

        public CommitOperation Operation { get; set; }

        public string LoadedMergedSystemHive { get; set; }

        /// <summary>
        /// The system hive of the image as it was before the commit operation (used to calculate cumulative diff of immediate layers)
        /// </summary>
        public string LoadedOrigSystemHive { get; set; }

        public string LoadedMergedSoftwareHive { get; set; }

        public string LoadedNewBiSoftwareHive { get; set; }
        public string LoadedOrigSoftwareHive { get; set; }
        public string LoadedNewBiSystemHive { get; set; }
        public string LoadedOldBiSystemHive { get; set; }
        public string LoadedChangesetSystemHive { get; set; }
        public string LoadedChangesetSoftwareHive { get; set; }

        public IManifestCatalog ManifestCatalog { get; set; }

        public IPathTranslator FuturePathTranslator { get; set; }

        public IPivotDrafter PivotDrafter { get; set; }

        public IPreCommitReport Report { get; set; }

        /// <summary>
        /// Only the constructors can set this, so callers change the contents of the collection
        /// rather than replace it.
        /// </summary>
        public ICollection<string> HintsNeeded { get; private set; }

        public override string ToString()
        {
            return string.Format("CommitOperation (Operation:{0})", this.Operation);
        }

        public bool IsImageOperation()
        {
            switch (this.Operation)
            {
                case CommitOperation.DownloadImage:
                case CommitOperation.Rebase:
                    return true;
                case CommitOperation.Migration:
                    // Migration counts as an image operation only when the catalog's image has at
                    // least one change set layer. This requires ManifestCatalog and its
                    // ingredients to be set.
                    return (this.ManifestCatalog.ImageIngredients.ChangeSetLayers.Length > 0);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Rebase returns true here and also from IsImageOperation.
        /// </summary>
        public bool IsStreamingOperation()
        {
            switch (this.Operation)
            {
                case CommitOperation.Restore:
                case CommitOperation.RestoreUserData:
                case CommitOperation.Rebase:
                    return true;
                default:
                    return false;
            }
        }
    }
}
