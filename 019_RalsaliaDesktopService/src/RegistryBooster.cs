/*
 * Gives priority 1 to manifest file entries that sit under the image cache directory or whose path
 * matches a base-image hive path, ignoring case; non-file entries and all other files keep their
 * priority.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class RegistryBooster
    {
        private HashSet<string> biHives;
        private string imageCachePath;

        public RegistryBooster()
        {
            // The hive paths are gathered once per booster, so HandleNode does only a set lookup
            // for each node.
            biHives = new HashSet<string>(T.Self.CreateBeeKeeper().GetBaseImageHivePaths(), StringComparer.OrdinalIgnoreCase);
            imageCachePath = T.Self.GetPathLore().GetPath(SpecialPath.ImageCachePath);
        }

        public void HandleNode(ManifestNode node)
        {
            if (node.Type != EntryType.File)
                return;

            if (PathUtils.IsChild(node.Path, imageCachePath) || biHives.Contains(node.Path))
            {
                node.Priority = 1;
            }
        }
    }
}
