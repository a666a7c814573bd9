/*
 * Tracks hard-link groups: files and manifests are passed through ProcessFile and ProcessManifest,
 * AddToIndex and PurgePaths maintain the index, groups are queried by path, and the collected data
 * is exported as a HardLinkStore or a HardLinkVolumeMap.
 */
using System;
using Ralsalia.Common.Manifest;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Common
{
    public interface IHardLinkSteward
    {
        void ProcessFile(FileEntry path);
        IStreamingManifest ProcessManifest(IStreamingManifest futureLocalManifest);
        void AddToIndex(Int64 index, IEnumerable<String> paths);
        void PurgePaths(IEnumerable<String> paths);
        IEnumerable<String> GetHardLinks(String path);
        Boolean HasHardLinkGroup(String path);
        void Write(String path);
        HardLinkStore GetCvdObject();
        HardLinkVolumeMap GetHardLinkVolumeMap();
    }
}
