using System;
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Dedup;

namespace Ralsalia.Server.Common.Dedup
{
    /// <summary>
    /// The staging area of an upload resumed with a changed manifest: the interrupted attempt's
    /// state counts only for files whose data (or meta data) the old manifest gave the same
    /// signature as the new one.
    /// </summary>
    public class OpportunisticStagingArea : ResumedServerStagingArea
    {
        private readonly Dictionary<string, Signature> oldData = new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Signature> oldMeta = new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);

        public OpportunisticStagingArea(IStagingArea stagingArea, IResumeState oldResumeState, IStreamingManifest oldManifest, bool fromBackup)
            : base(stagingArea, oldResumeState, fromBackup)
        {
            foreach (ManifestNode node in oldManifest)
            {
                oldMeta[node.Path] = node.MetaSignature;
                var file = node as FileEntry;
                if (file != null)
                {
                    oldData[node.Path] = file.DataSignature;
                }
            }
        }

        private static bool Same(Dictionary<string, Signature> old, string path, Signature signature)
        {
            Signature oldSignature;
            return old.TryGetValue(path, out oldSignature) && oldSignature == signature;
        }

        protected override bool HasData(string path, Signature dataSignature)
        {
            return Same(oldData, path, dataSignature) && base.HasData(path, dataSignature);
        }

        protected override bool HasMetadata(string path, Signature metaSignature)
        {
            return Same(oldMeta, path, metaSignature) && base.HasMetadata(path, metaSignature);
        }
    }
}
