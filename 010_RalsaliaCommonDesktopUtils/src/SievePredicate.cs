/*
 * Adapts a sieve to manifest nodes. Directory nodes go to the sieve's directory check. Other nodes
 * are split into a directory name and a file name and go to the file check. The sieve comes from a
 * factory built from machine policy or from an image area, or it is passed in directly.
 */
using System;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop;

namespace Ralsalia.Common.DesktopUtils
{
    public class SievePredicate : ISievePredicate
    {
        private readonly ISieve sieve;

        public SievePredicate(IMacroExpander macroExpander, MachineSieveType sieveType, DesktopPolicy policy)
        {
            sieve = T.Self.CreateMachineAreaSieve(policy, macroExpander, sieveType);
        }

        public SievePredicate(IMacroExpander macroExpander, ImageArea imageArea)
        {
            // A null image area leaves the sieve null, so IsNodeNotInSieve reports every node as
            // not in the sieve.
            if (imageArea == null)
            {
                return;
            }
            sieve = T.Self.CreateSieve(imageArea, macroExpander);
        }

        public SievePredicate(ISieve sieve)
        {
            this.sieve = sieve;
        }

        public bool IsFileInSieve(ManifestNode node)
        {
            return !IsNodeNotInSieve(node);
        }

        public bool IsFileNotInSieve(ManifestNode node)
        {
            return IsNodeNotInSieve(node);
        }

        private bool IsNodeNotInSieve(ManifestNode node)
        {
            if (sieve == null)
            {
                return true;
            }

            // Manifest entries are never passed to the sieve and always count as outside it.
            if (node.Type == EntryType.Manifest)
            {
                return true;
            }

            string path = node.Path;
            if (node.Type == EntryType.Directory)
            {
                return sieve.IsDirectoryNotInSieve(path);
            }

            string dir = PathUtils.DirName(path);
            string file = PathUtils.FileName(path);
            return sieve.IsFileNotInSieve(dir, file);
        }
    }
}
