using System;
using System.Collections.Generic;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Server.Common.Dedup
{
    /// <summary>
    /// The data signatures of the CVD's current version (its base manifest), for the files an
    /// upload's manifest names: the chunks of the version a file had are used to send it again.
    /// Paths it does not know give the null signature; so does every path of an empty store.
    /// </summary>
    public class FileSignatureStore : IFileSignatureStore
    {
        private readonly Dictionary<string, Signature> signatures = new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);

        public FileSignatureStore()
        {
        }

        public FileSignatureStore(IStreamingManifest baseManifest, IStreamingManifest deltaManifest)
        {
            var uploaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestNode node in deltaManifest)
            {
                if (node is FileEntry)
                {
                    uploaded.Add(node.Path);
                }
            }
            foreach (ManifestNode node in baseManifest)
            {
                var file = node as FileEntry;
                if (file != null && uploaded.Contains(node.Path))
                {
                    signatures[node.Path] = file.DataSignature;
                }
            }
        }

        public Signature GetSignature(string path)
        {
            Signature signature;
            return signatures.TryGetValue(path, out signature) ? signature : Signature.NullSignature;
        }
    }
}
