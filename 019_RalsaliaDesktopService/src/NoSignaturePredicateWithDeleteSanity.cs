/*
 * Decides whether a manifest node lacks a signature, while refusing to let a delete of a
 * configured critical path through. Critical paths come from a semicolon-separated configuration
 * string, each entry expanded by the macro expander into concrete paths, and are held in a set
 * compared case-insensitively. The delete check runs only when both the upload-manifest sanity
 * setting and data protection are enabled, decided once at construction.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using EntryType = Ralsalia.Common.Manifest.EntryType;

namespace Ralsalia.Desktop.Service
{
    public class NoSignaturePredicateWithDeleteSanity : INoSignaturePredicateWithDeleteSanity
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these are ready when the
        /// constructor reads configuration and expands paths.
        /// </summary>
        private IMacroExpander macroExpander = T.Self.CreateMacroExpander();
        private IConfiguration configuration = T.Self.GetConfiguration();
        private CaseInsensitiveComparer caseInsensitiveComparer = new CaseInsensitiveComparer();

        private bool shouldCheckDeleteSanity;
        private HashSet<string> criticalExpandedPaths;

        public NoSignaturePredicateWithDeleteSanity()
        {
            shouldCheckDeleteSanity = IsCheckDeleteSanityNeeded();
            // Both values are fixed at construction; configuration changes after that are not seen
            // by this instance.
            criticalExpandedPaths = new HashSet<string>(GetCriticalExpandedPaths(), caseInsensitiveComparer);
        }

        private IEnumerable<string> GetCriticalExpandedPaths()
        {
            var unexpanded = GetCriticalUnexpandedPaths();

            var paths = new List<string>();

            foreach (var path in unexpanded)
            {
                // One configured entry can expand to several paths, and every one of them becomes
                // critical.
                paths.AddRange(macroExpander.Expand(path));
            }

            return paths;
        }

        private IEnumerable<string> GetCriticalUnexpandedPaths()
        {
            var unexpandedPath = configuration.GetConfigString("uploadManifestContentSanityPaths");

            // Splits on ';' without dropping empties, so "A;;B" yields an empty entry between A
            // and B.
            return unexpandedPath.Split(new[] { ';' });
        }

        bool IsCheckDeleteSanityNeeded()
        {
            return configuration.GetConfigBool("uploadManifestContentSanityCheckEnabled") &&
                   configuration.GetConfigBool("dataProtectionEnabled");
        }

        public bool NoSignatureWithDeleteSanity(ManifestNode node)
        {
            // Delete nodes never count as unsigned: they are first checked against the critical
            // paths, which throws to stop the caller, and otherwise return false.
            if (node.Operation == ManifestOperation.Delete)
            {
                CheckDeleteSanityIfNeeded(node.Path);
                return false;
            }

            // A node with an empty metadata signature is unsigned whatever its type.
            if (node.MetaSignature == Signature.EmptySignature)
            {
                return true;
            }

            // Otherwise only a file can still be unsigned, when its data signature is empty: a
            // directory with a metadata signature gives false, a file with a metadata signature
            // but empty data signature gives true.
            return node.Type == EntryType.File &&
                   ((FileEntry) node).DataSignature == Signature.EmptySignature;
        }

        private void CheckDeleteSanityIfNeeded(string path)
        {
            if (!shouldCheckDeleteSanity)
            {
                return;
            }

            // Matching ignores case, so a path differing from a critical one only in letter case
            // still matches.
            if (!criticalExpandedPaths.Contains(path))
            {
                return;
            }

            // Throws a plain Exception, so callers can only single this case out by catching
            // broadly or reading the message.
            throw new Exception(string.Format("Detected critical path to be deleted: {0}", path));
        }
    }
}
