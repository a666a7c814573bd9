using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.AppConvert
{
    /// <summary>
    /// Molds the svroot as volume c: (the world's snapshot translates c: into the svroot) through
    /// the given sieve, then resolves hard links before signatures, since PopulateSignatures takes
    /// the steward that ProcessManifest has filled.
    /// </summary>
    public class AppStackHardLinkAndManifest : IAppStackHardLinkAndManifest
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(AppStackHardLinkAndManifest));

        public HardLinkStore LayerHardLinkStore { get; private set; }
        public IStreamingManifest LayerManifest { get; private set; }

        public void Translate(ISieve sieve)
        {
            IManifest manifest = new Manifest();
            var volumeEntry = manifest.AddVolume("c");
            volumeEntry.MetaSignature = Signature.EmptySignature;
            logger.DebugFormat("Molding svroot {0}", PathConvert.VirtualDiskSvrFolder);
            T.Self.MoldDirectory(sieve, manifest, "c:", volumeEntry, new FileAccessAuditor(), new ManualProgressToken());

            IHardLinkSteward hardLinkSteward = T.Self.CreateHardLinkSteward();
            IStreamingManifest streamingManifest = T.Self.PopulateHardLinks(manifest, hardLinkSteward, new ManualProgressToken());
            streamingManifest = hardLinkSteward.ProcessManifest(streamingManifest);
            LayerManifest = T.Self.PopulateSignatures(streamingManifest, hardLinkSteward, new ManualProgressToken());
            LayerHardLinkStore = hardLinkSteward.GetCvdObject();
        }
    }
}
