namespace Ralsalia.Desktop.Service
{
    public partial class CocatoLayerCapture
    {
        /// <summary>
        /// Before the application is installed in the capture session, the machine objects are
        /// recorded into the pre layer recording folder.
        /// </summary>
        public void PreCocatoCapture(string mountPoint)
        {
            logger.Trace("cocato capture: pre capture");
            CaptureLayerObjects(SpecialPath.PreLayerRecordingPath, () => { });
        }

        /// <summary>
        /// After the install: the objects, the Office tokens and the captured registry go to the
        /// capture folders of the data dir, the policy is placed there too, and the data dir
        /// contents are copied onto the virtual disk mounted at mountPoint.
        /// </summary>
        public void PostCocatoCapture(string mountPoint)
        {
            logger.Trace("cocato capture: post capture");
            CaptureExtraPostCaptureObjects();
            CaptureLayerObjects(SpecialPath.CocatoFileCapture, () => CopyOfficeToken(SpecialPath.OfficeRearmToken));
            CaptureAdditionalRegistry(SpecialPath.CocatoRegistryCapture, "Post");
            ForcePolicyIntoDeltaDisk();
            CopyDataDirContentsToVirtualDisk(mountPoint);
        }
    }
}
