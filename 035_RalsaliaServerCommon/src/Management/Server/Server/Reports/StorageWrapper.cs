using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports
{
    /// <summary>
    /// File opener over a base image plus one layer; IsInBi tells which of the two holds a given
    /// file.
    /// </summary>
    public interface IMultiFileOpener : IFileOpener
    {
        bool IsInBi(FileProperties properties);
        IFileStream OpenDataAccessStream(FileProperties properties);
    }

    public interface IProgramOracle
    {
        /// <summary>
        /// As out parameters, all three collections are assigned by every implementation before it
        /// returns.
        /// </summary>
        void Ask(string dllPath, out ICollection<AddRemoveProgram> cvdPrograms, out ICollection<AddRemoveProgram> biPrograms, out ICollection<AddRemoveProgram> layerPrograms);
    }

    public interface ISmallManifestMolder
    {
        /// <summary>
        /// Each manifest is followed by the macro expander of the same image. The pairs share
        /// types, so a swapped pair still compiles.
        /// </summary>
        IManifest CalculateDeltaManifest(IManifest cvdManifest, IMacroExpander cvdMacros, IManifest newBiManifest, IMacroExpander newBiMacros, IManifest newLayerManifest, IMacroExpander newLayerMacros, IManifest oldBiManifest, IMacroExpander oldBiMacros, IManifest oldLayerManifest, IMacroExpander oldLayerMacros, DesktopPolicy policy);
    }

    public interface IStorageWrapper
    {
        BaseImage GetBaseImage(ImageIdentifier biId);
        Pvd GetCvdsWithContainersAndActualBIsAndVolumeAndObjects(PvdId id);
        ICombinedFileOpener GetBiFileSystem(ImageIdentifier biId);
        ICombinedFileOpener GetCvdFileSystem(PvdId cvdId);
        IMultiFileOpener GetBiAndLayerFileSystem(ImageIdentifier biId, ImageIdentifier layerId);
        ContainerCharacteristics GetContainerCharacteristics(ContainerId id);
        MachineInventory GetBiInventory(ImageIdentifier biId);
        MachineInventory GetCvdInventory(PvdId cvdId);
        MachineInventory ReadInventory(IFileOpener fileSystem);
        DllProductId[] ReadDllProductIds(IFileOpener fileSystem);
        string GetContainerMachineName(ContainerId id);
        FileVersionInfoWrapper ExtractVersionInfo(ICombinedFileOpener combinedFileOpener, FileProperties fileProperties);
        /// <summary>
        /// The overload is chosen by the static type of the opener passed in.
        /// </summary>
        FileVersionInfoWrapper ExtractVersionInfo(IMultiFileOpener multiFileOpener, FileProperties fileProperties);
        IManifest ExtractBiManifest(ImageIdentifier biId, ICombinedFileOpener biFileSystem);
        IManifest ExtractCvdManifest(IFileOpener cvdFileSystem);
        DesktopPolicy GetPolicy(PolicyIdentifier policyId);
        IMacroExpander GetMacroExpander(ImageIdentifier imageId);
        IMacroExpander GetMacroExpander(PvdId cvdId);
        /// <summary>
        /// The last parameter is named oldLayerManifest but has type IFileOpener like the other
        /// four.
        /// </summary>
        IProgramOracle CreateProgramOracle(IFileOpener cvdFileSystem, IFileOpener biFileSystem, IFileOpener layerFileSystem, IFileOpener oldBiFileSystem, IFileOpener oldLayerManifest);
        ISieve CreateHighestWinsSieve(DesktopPolicy policy, IMacroExpander expander);
    }
}
