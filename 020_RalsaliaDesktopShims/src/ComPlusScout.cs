/*
 * Finds the .clb file in an image's streamed manifest whose name sorts highest, within the
 * Registration folder under the future system's Windows directory. The registration path is split
 * into parts, and HuntForClbs descends the manifest one part per level, using a breadth-first
 * streaming enumerator and opening the sub-enumerator of each matching directory. At the last
 * level, every entry that passes IsClb is compared by name. The highest entry is returned, or null
 * if any path part is missing or no such file exists.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

// This is the assemble status of registration folder
//          |-- Registration
//                  |-- R00000000004.clb            -- generation one
//                  |-- R00000000008.clb
//                  |-- R00000000014.clb
//                  |-- R0000000000C.clb            -- generation two
//                  |-- R00000000012.clb
//                  |-- R00000000018.clb


namespace Ralsalia.Desktop.Shims
{
    public class ComPlusScout : IComPlusScout
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ComPlusScout));

        public ManifestNode FindHighestClbNode(IStreamingManifest imageManifest)
        {
            string registrationPath = GetWindowsRegistrationPath();
            string[] parts = PathUtils.Split(registrationPath);
            ManifestNode node;
            const int Index = 0;
            using (var manifestEnumerator = imageManifest.GetEnumerator())
            using (var streamer = new BfsStreamingEnumerator(manifestEnumerator))
            {
                HuntForClbs(parts, Index, streamer, out node);
            }
            return node;
        }

        /// <summary>
        /// Recursion ends when index reaches parts.Length; each child enumerator is disposed only
        /// after the deeper levels have finished with it.
        /// </summary>
        private void HuntForClbs(string[] parts, int index, IBfsStreamingEnumerator enumerator, out ManifestNode result)
        {
            if (index == parts.Length)
            {
                result = FindHighestClbNode(enumerator);
                return;
            }

            string namePart = parts[index];

            using (var childEnumerator = GetChildNode(enumerator, namePart))
            {
                if (childEnumerator == null)
                {
                    result = null;
                    return;
                }

                HuntForClbs(parts, ++index, childEnumerator, out result);
            }
        }

        private ManifestNode FindHighestClbNode(IBfsStreamingEnumerator registerDirEnumerator)
        {
            if (registerDirEnumerator == null)
            {
                return null;
            }
 
            ManifestNode highest = null;
            while (registerDirEnumerator.MoveNext())
            {
                var registrar = registerDirEnumerator.Current;
                if (!IsClb(registrar.Name))
                {
                    continue;
                }

                if (highest == null || LargerClb(registrar, highest))
                {
                    highest = registrar;
                }
            }

            if (highest != null)
            {
                logger.DebugFormat("FindHighestClbNode: Highest CLB Node path: {0}", highest.Path);
            }
            else
            {
                logger.Debug("FindHighestClbNode: No CLB Node found");
            }

            return highest;
        }

        /// <summary>
        /// Advances the parent only up to the first case-insensitive name match, and returns null
        /// if there is no match or the match is a file.
        /// </summary>
        private IBfsStreamingEnumerator GetChildNode(IBfsStreamingEnumerator parent, string nodeName)
        {
            while (parent.MoveNext())
            {
                if (!String.Equals(parent.Current.Name, nodeName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (parent.Current.Type == EntryType.File)
                {
                    return null;
                }

                return parent.SubEntriesEnumerator();
            }

            return null;
        }

        /// <summary>
        /// Ordinal, case-insensitive comparison. For names of equal length this orders hex suffixes
        /// correctly: R00000000018.clb beats R0000000000C.clb at the eleventh character, '1' over
        /// '0', and R0000000000C.clb beats R00000000008.clb because 'C' sorts after '8'.
        /// </summary>
        private bool LargerClb(ManifestNode x, ManifestNode y)
        {
            return String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase) > 0;
        }

        // Catalog files are named with an "R" prefix and a ".clb" extension.
        private bool IsClb(string name)
        {
            // Lowercasing first makes the match case-insensitive, so R00000000004.CLB also
            // qualifies.
            const string startPrefix = "r";
            string lower = name.ToLowerInvariant();
            return (lower.StartsWith(startPrefix) && lower.EndsWith(".clb"));
        }

        private string GetWindowsRegistrationPath()
        {
            string windir = T.Self.GetFutureSystem().WindowsDirectory;
            return PathUtils.FullPath(windir, @"\Registration");
        }
    }
}
