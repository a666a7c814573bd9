using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Patch a logon issue caused by folders created with a "tail security descriptor".
    /// When creating folders in a path structure, using CreateFolder, such folders are created with a "tail security descriptor" and not 
    /// with their own security descriptor.
    /// 
    /// We create the users' "Temporary Internet Files" folders explicitly in the staging area, so they receive their own security,
    /// and schedule moving them to their real location after boot.
    /// </summary>
    public class InternetCacheDirsHatcher
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(InternetCacheDirsHatcher));

        private readonly IManifestCatalog manifestCatalog;
        private IPivotDrafter pivotDrafter;
        private readonly IWin32FileSystem win32FileSystem;

        public InternetCacheDirsHatcher(CommitParameters commitParameters)
        {
            manifestCatalog = commitParameters.ManifestCatalog;
            pivotDrafter = commitParameters.PivotDrafter;
            win32FileSystem = T.Self.GetWin32FileSystem();
        }

        public void CreateFutureTemporaryInternetFiles()
        {
            string[] allUserTempInternetFiles = T.Self.GetFutureSystem().AnyUserTempInternetFiles;
            IPathTranslator pathTranslator = T.Self.CreateSkeletonPathTranslator(GetBiInfo());
            // All folders are created before any move is scheduled; a folder that fails to create
            // is only logged, and its move is scheduled anyway.
            CreateTempInternetDirsInStagingArea(allUserTempInternetFiles, pathTranslator);
            ScheduleMoveTempInternetDirs(allUserTempInternetFiles, pathTranslator);
        }

        private void ScheduleMoveTempInternetDirs(string[] allUserTempInternetFiles, IPathTranslator pathTranslator)
        {
            foreach (string realPath in allUserTempInternetFiles)
            {
                // Must produce the same staging path as the create step, so both steps use the
                // same translator.
                string stagingTempInternetDir = pathTranslator.TranslatePath(realPath);
                pivotDrafter.MoveDirAfterBoot(stagingTempInternetDir, realPath);
            }
        }

        private void CreateTempInternetDirsInStagingArea(string[] allUserTempInternetFiles, IPathTranslator pathTranslator)
        {
            foreach (string realPath in allUserTempInternetFiles)
            {
                string stagingTempInternetDir = pathTranslator.TranslatePath(realPath);
                SafeCreateDir(stagingTempInternetDir);
            }
        }

        private void SafeCreateDir(string stagingTempInternetDir)
        {
            try
            {
                win32FileSystem.CreateDirectory(stagingTempInternetDir);
            }
            catch (FileWin32Exception ex)
            {
                // An error is only logged at debug level, for example when the folder already
                // exists.
                logger.DebugFormat("Unable to create directory: {0}", ex.Message);
            }
        }

        private ImageInfo GetBiInfo()
        {
            // First throws if no prefetched image matches the changeset image, so the catalog must
            // contain it.
            return manifestCatalog.PrefetchImages.First(i => IsChangesetBi(manifestCatalog, i));
        }

        private bool IsChangesetBi(IManifestCatalog catalog, ImageInfo image)
        {
            if (catalog.ImageIngredients == null || catalog.ImageIngredients.ChangeSetImage == null)
            {
                return false;
            }
            return image.ImageIdentifier == catalog.ImageIngredients.ChangeSetImage.Identifier;
        }
    }
}
