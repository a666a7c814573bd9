/*
 * Builds the module report. For each Pvd it computes a delta manifest between the Pvd's own
 * manifest and the images it is tested against, then walks that delta. For each updated file with
 * a PE-style extension, it compares the Pvd-side version info with the version info in the new
 * image and passes the programs owning the path to IModuleReport.UpdateModule. FillReport sets the
 * header fields and runs ProcessPvds, and CreateReport does both on a fresh ModuleReport and then
 * writes it as XML. Per-Pvd state lives in fields that HandlePvd resets and GatherIngredients
 * fills, so each Pvd's processing relies on the fields set for it earlier in the same pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Pvd = Ralsalia.Common.SerializedObjects.Pvd;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.Module
{
    public class ModuleListDryRunReporter : IReporter
    {
        private readonly IStorageWrapper storage;
        /// <summary>
        /// When null, each Pvd is compared against its own ActualBaseImage instead (see
        /// GetNewBiId).
        /// </summary>
        private readonly ImageIdentifier testedBiId;
        /// <summary>
        /// Only the first entry is ever read. Null or an empty list means no layer is tested.
        /// </summary>
        private readonly IList<ImageIdentifier> testedAddedLayerIds;
        private readonly IList<PvdId> pvds;
        /// <summary>
        /// Set by FillReport. The catch handlers in SafeHandlePvd also write into it, so FillReport
        /// must run before any Pvd is handled.
        /// </summary>
        private IModuleReport report;
        private readonly ISmallManifestMolder molder;
        private IManifest cvdManifest;
        private IManifest deltaManifest;
        /// <summary>
        /// Item for the Pvd being processed. HandlePvd clears it and GatherIngredients fills it, so
        /// error handlers see null when the Pvd could not be loaded.
        /// </summary>
        private ModuleItem item;
        private PvdId cvdId;
        private DesktopPolicy cvdPolicy;
        private IMacroExpander cvdMacros;
        private Pvd pvd;
        private ICombinedFileOpener cvdFileSystem;
        private IProgramOracle programOracle;
        private readonly string name;
        private readonly string user;
        private readonly string creationDate;
        private readonly string cvdDescription;
        /// <summary>
        /// Built per Pvd from its policy and macros. HandleUpdate skips any file for which
        /// IsFileNotInSieve returns false.
        /// </summary>
        private ISieve cvdHighestWins;

        /// <summary>
        /// Matched case-insensitively against the end of the file name by HasPeFileExtension.
        /// </summary>
        private static readonly string[] peFileExtensions = new[] { ".dll", ".exe", ".sys", ".ocx", ".ax", ".com", ".cpl", ".olb", ".rs", ".ime" };
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ModuleListDryRunReporter));

        /// <summary>
        /// Uses the injected storage and molder, and leaves name, user, creation date and
        /// description null. A single layer id becomes a one-item list, and null becomes an empty
        /// list.
        /// </summary>
        public ModuleListDryRunReporter(IStorageWrapper storageWrapper, ISmallManifestMolder molder, ImageIdentifier testedBiId, ImageIdentifier testedAddedLayerIds, IList<PvdId> pvds)
        {
            this.storage = storageWrapper;
            this.molder = molder;
            this.testedBiId = testedBiId;
            this.testedAddedLayerIds = (testedAddedLayerIds == null ? new List<ImageIdentifier>() : new List<ImageIdentifier> { testedAddedLayerIds });
            this.pvds = pvds;
        }

        /// <summary>
        /// Creates its own SmallManifestMolder and StorageWrapper. The Pvd description is built
        /// once here from the given storage, while report content is read through the wrapper.
        /// </summary>
        public ModuleListDryRunReporter(IServerCommonEnvironment serverCommonEnvironment, string name, string user, string creationDate, IStorage storage, ImageIdentifier testedBiId, IList<ImageIdentifier> testedAddedLayerIds, IList<PvdId> pvds)
        {
            this.molder = new SmallManifestMolder();
            this.name = name;
            this.user = user;
            this.creationDate = creationDate;
            this.testedBiId = testedBiId;
            this.testedAddedLayerIds = testedAddedLayerIds;
            this.pvds = pvds;
            this.cvdDescription = new ElementNameUtil(storage).CvdListDetails(pvds);
            this.storage = new StorageWrapper(serverCommonEnvironment);
        }

        /// <summary>
        /// SerializeReport writes the report field, so it depends on FillReport having run first on
        /// the new ModuleReport.
        /// </summary>
        public void CreateReport(Stream fileStream, IQueueStatus queueStatus)
        {
            FillReport(new ModuleReport());
            SerializeReport(fileStream);
        }

        public void FillReport(IModuleReport rep)
        {
            report = rep;
            report.TargetBaseImage = GetBaseImage(testedBiId);
            // TargetLayer stays null unless at least one layer id was given.
            report.TargetLayer = GetBaseImage(GetNewLayerId());
            report.Name = name;
            report.User = user;
            report.CreationDate = creationDate;
            report.CvdDescription = cvdDescription;
            ProcessPvds();
        }

        private BaseImage GetBaseImage(ImageIdentifier id)
        {
            if (id == null)
            {
                return null;
            }
            return storage.GetBaseImage(id);
        }

        /// <summary>
        /// Builds a comma-joined summary of three parts: the tested Bi details or the "current"
        /// label, then the first layer's details or the "current" label, then the Pvd list details.
        /// Names are resolved through ManagementEnvironment.Storage, not the storage field.
        /// </summary>
        public string GetReportParamDetails()
        {
            var elementNameConverter = new ElementNameUtil(ManagementEnvironment.Storage);
            return
                (testedBiId == null
                     ? Ralsalia.Common.ManagementStrings.BaseLayerWithColon() +
                       Ralsalia.Common.ManagementStrings.Current()
                     : elementNameConverter.BiDetails(testedBiId)) + ", " +

                (!AssertAddedLayersAreTested()
                     ? Ralsalia.Common.ManagementStrings.AppLayerWithColon() +
                       Ralsalia.Common.ManagementStrings.Current()
                     : elementNameConverter.BiDetails(testedAddedLayerIds.First()))
                + ", " + elementNameConverter.CvdListDetails(pvds);
        }

        /// <summary>
        /// Without a tested id it falls back to the current Pvd's ActualBaseImage, so it needs pvd
        /// set by GatherIngredients. The same holds for GetBiManifest and GetBiMacroExpander.
        /// </summary>
        private ICombinedFileOpener GetBiFileSystem()
        {
            return testedBiId != null ? storage.GetBiFileSystem(testedBiId) : GetImageFileSystem(this.pvd.ActualBaseImage);
        }

        private ICombinedFileOpener GetImageFileSystem(BaseImage baseImage)
        {
            if (baseImage == null)
            {
                return null;
            }

            var bi = baseImage.GetImageIdentifier();
            return storage.GetBiFileSystem(bi);
        }

        /// <summary>
        /// Returns true when at least one layer id is present. It throws nothing.
        /// </summary>
        private bool AssertAddedLayersAreTested()
        {
            return testedAddedLayerIds != null && testedAddedLayerIds.Any();
        }

        private ICombinedFileOpener GetLayerFileSystem()
        {
            return AssertAddedLayersAreTested() ? storage.GetBiFileSystem(testedAddedLayerIds.FirstOrDefault()) : null;
        }

        private IManifest GetBiManifest()
        {
            return testedBiId != null ? storage.ExtractBiManifest(testedBiId, GetBiFileSystem()) : GetImageManifest(this.pvd.ActualBaseImage);
        }

        private IManifest GetLayerManifest()
        {
            return AssertAddedLayersAreTested() ? storage.ExtractBiManifest(testedAddedLayerIds.First(), GetLayerFileSystem()) : null;
        }

        private IManifest GetImageManifest(BaseImage baseImage)
        {
            if (baseImage == null)
            {
                return null;
            }

            var bi = baseImage.GetImageIdentifier();
            return storage.ExtractBiManifest(bi, GetImageFileSystem(baseImage));
        }

        private IMacroExpander GetBiMacroExpander()
        {
            return testedBiId != null ? storage.GetMacroExpander(testedBiId) : GetImageMacroExpander(this.pvd.ActualBaseImage);
        }

        private IMacroExpander GetLayerMacroExpander()
        {
            return AssertAddedLayersAreTested() ? storage.GetMacroExpander(testedAddedLayerIds.First()) : null;
        }

        private IMacroExpander GetImageMacroExpander(BaseImage baseImage)
        {
            if (baseImage == null)
            {
                return null;
            }

            var bi = baseImage.GetImageIdentifier();
            return storage.GetMacroExpander(bi);
        }

        /// <summary>
        /// A null list leaves a report with only header fields. Each Pvd goes through
        /// SafeHandlePvd, so one failure does not stop the others.
        /// </summary>
        private void ProcessPvds()
        {
            if (pvds == null)
            {
                return;
            }

            foreach (var pvdId in pvds)
            {
                SafeHandlePvd(pvdId);
            }
        }

        private void SerializeReport(Stream stream)
        {
            XmlUtils.XmlSerializeObject(report, new StreamWriter(stream));
            stream.Flush();
        }

        /// <summary>
        /// OsMismatchError and CvdHasNoDataError are thrown from GatherIngredients after item is
        /// set, so those lists get a named item. Any other exception is logged and recorded as an
        /// error Pvd.
        /// </summary>
        private void SafeHandlePvd(PvdId pvdId)
        {
            try
            {
                HandlePvd(pvdId);
            }
            catch (OsMismatchError)
            {
                report.AddOsMismatchPvd(item);
            }
            catch (CvdHasNoDataError)
            {
                report.AddPvdWithoutData(item);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to process Pvd {0} Error: {1}", pvdId, ex.Message);
                logger.Debug("Exception details: ",ex);

                AddPvdWithError();
            }
        }

        /// <summary>
        /// When the Pvd failed before item was built, a minimal item with only the id is recorded.
        /// For example, if storage returns no Pvd, GatherIngredients returns false and HandlePvd
        /// throws.
        /// </summary>
        private void AddPvdWithError()
        {
            if (item == null)
            {
                item = new ModuleItem(cvdId, null, null, null, null);
            }
            report.AddPvdWithError(item);
        }

        private void HandlePvd(PvdId pvdId)
        {
            // Clearing item first keeps a failure for this Pvd from being reported under the
            // previous Pvd's item.
            item = null;
            cvdId = pvdId;
            if (!GatherIngredients())
            {
                throw new Exception("Failed to gather Pvd Ingredients");
            }

            // Passes, in order, the Pvd manifest and macros, the tested or actual image pair, the
            // tested layer pair (null without a layer), the Pvd's actual base image pair, a null
            // pair, and the Pvd policy. The result is the delta walked below.
            deltaManifest = molder.CalculateDeltaManifest(cvdManifest, cvdMacros,
                                                          GetBiManifest(), GetBiMacroExpander(),
                                                          GetLayerManifest(), GetLayerMacroExpander(),
                                                          GetImageManifest(pvd.ActualBaseImage), GetImageMacroExpander(pvd.ActualBaseImage),
                                                          GetImageManifest(null), GetImageMacroExpander(null),
                                                          cvdPolicy);

            logger.DebugFormat("Processing CVD manifest for {0}", pvdId);
            // Each visited node goes to HandleManifestNode, which keeps only updated PE files.
            ManifestOperations.VisitManifest(deltaManifest, HandleManifestNode);
        }

        /// <summary>
        /// Loads what one Pvd needs into fields, returning false when the Pvd or its target image
        /// cannot be found. The order matters: item is set before the checks that throw, so
        /// SafeHandlePvd can report the Pvd by name.
        /// </summary>
        private bool GatherIngredients()
        {
            logger.DebugFormat("Gathering ingredients for {0}", cvdId);
            pvd = storage.GetCvdsWithContainersAndActualBIsAndVolumeAndObjects(cvdId);
            if (pvd == null)
            {
                return false;
            }

            item = new ModuleItem(cvdId, pvd.Name, pvd.ActualBaseImage, null, Enum.GetName(typeof(OSVersion), pvd.OSVersion));

            // A Pvd whose policy has NoUploads set to true is reported through AddPvdWithoutData
            // and is not compared.
            if (pvd.Policy.NoUploads == true)
            {
                throw new CvdHasNoDataError();
            }

            // The target is the tested id if given, otherwise the Pvd's own ActualBaseImage. With
            // neither, newBi is null, and the Pvd ends up in the error list.
            var newBi = GetBaseImage(GetNewBiId());
            if (newBi == null)
            {
                return false;
            }
            // Both the target image and, when present, the tested layer must match the Pvd's
            // OSVersion.
            if (pvd.OSVersion != newBi.OsVersion)
            {
                throw new OsMismatchError();
            }

            var newLayer = GetBaseImage(GetNewLayerId());
            if (newLayer != null && pvd.OSVersion != newLayer.OsVersion)
            {
                throw new OsMismatchError();
            }
            cvdFileSystem = storage.GetCvdFileSystem(cvdId);
            cvdManifest = storage.ExtractCvdManifest(cvdFileSystem.FileOpener);
            cvdMacros = storage.GetMacroExpander(cvdId);
            cvdPolicy = storage.GetPolicy(pvd.PolicyIdentifier);
            cvdHighestWins = storage.CreateHighestWinsSieve(cvdPolicy, cvdMacros);
            // The oracle gets five file openers in the same order as the delta manifest inputs,
            // with null for each missing source. The last one is always null because it comes from
            // GetImageFileSystem(null).
            programOracle = storage.CreateProgramOracle(
                SafeGetFileOpener(cvdFileSystem),
                SafeGetFileOpener(GetBiFileSystem()),
                SafeGetFileOpener(GetLayerFileSystem()),
                SafeGetFileOpener(GetImageFileSystem(pvd.ActualBaseImage)),
                SafeGetFileOpener(GetImageFileSystem(null))
                );
            return true;
        }

        /// <summary>
        /// Lets an absent file system pass through as null instead of being dereferenced.
        /// </summary>
        private static IFileOpener SafeGetFileOpener(ICombinedFileOpener combinedFileOpener)
        {
            return combinedFileOpener == null ? null : combinedFileOpener.FileOpener;
        }

        /// <summary>
        /// Returns null when the Pvd has no ActualBaseImage. It is used for Pvd-side files flagged
        /// InBi.
        /// </summary>
        private ICombinedFileOpener GetActualImageFileSystem()
        {
            if (pvd.ActualBaseImage == null)
            {
                return null;
            }

            var bi = pvd.ActualBaseImage.GetImageIdentifier();
            return storage.GetBiFileSystem(bi);
        }

        /// <summary>
        /// Asks storage for one file system over the target image id and the layer id, which is
        /// null when no layer is tested.
        /// </summary>
        private IMultiFileOpener GetNewImageFileSystem()
        {
            var biId = GetNewBiId();
            var layerId = GetNewLayerId();
            return storage.GetBiAndLayerFileSystem(biId, layerId);
        }

        /// <summary>
        /// Precedence is the tested id, then the Pvd's ActualBaseImage, then null. Without a tested
        /// id, pvd must already be loaded.
        /// </summary>
        private ImageIdentifier GetNewBiId()
        {

            if (testedBiId != null)
            {
                return testedBiId;
            }
            return pvd.ActualBaseImage == null ? null : pvd.ActualBaseImage.GetImageIdentifier();
        }

        private ImageIdentifier GetNewLayerId()
        {
            return AssertAddedLayersAreTested() ? testedAddedLayerIds.First() : null;
        }

        /// <summary>
        /// Only file entries with a PE extension go further. Deletes are logged and skipped,
        /// updates are handled, and other operations are ignored.
        /// </summary>
        private void HandleManifestNode(ManifestNode manifestNode)
        {
            if (!IsPeFile(manifestNode))
            {
                return;
            }

            // IsPeFile has already required EntryType.File, which this cast relies on.
            var fileEntry = (FileEntry)manifestNode;
            switch (fileEntry.Operation)
            {
                case ManifestOperation.Delete:
                    logger.VerboseFormat("not handling deleted file entry {0} (signature: {1}, size: {2})", fileEntry.Path, fileEntry.DataSignature, fileEntry.Size);
                    return;
                case ManifestOperation.Update:
                    HandleUpdate(fileEntry);
                    break;
            }
        }

        private static bool IsPeFile(ManifestNode node)
        {
            return node.Type == EntryType.File && HasPeFileExtension(node.Name);
        }

        private void HandleUpdate(FileEntry fileEntry)
        {
            // Only entries carrying data, Data or Both, are compared. Others have no file content
            // to read version info from.
            if (fileEntry.Content != ManifestContent.Data && fileEntry.Content != ManifestContent.Both)
            {
                return;
            }

            if (!cvdHighestWins.IsFileNotInSieve(fileEntry.Parent.Path, fileEntry.Name))
            {
                return;
            }

            // Looks up the same path in the Pvd's own manifest to get the file the Pvd currently
            // has.
            var currentCvdManifestNode = (FileEntry)cvdManifest.GetNode(fileEntry.Path);

            logger.VerboseFormat("Processing updated file entry {0} (signature: {1}, size: {2})", fileEntry.Path, fileEntry.DataSignature, fileEntry.Size);

            // InBi decides where the Pvd-side file is read from. When true, it comes from the
            // Pvd's actual base image, otherwise from the Pvd's own file system.
            var currentCvdVersionInfo = ExtractCvdVersionInfo(currentCvdManifestNode.ToFileProperties(), currentCvdManifestNode.InBi);
            // Modify times are copied from the manifest entries because ModuleReport falls back to
            // them when the version comparison yields none of its four up or down results.
            currentCvdVersionInfo.ModifyTime = currentCvdManifestNode.ModifyTime;
            var newImageVersionInfo = ExtractNewImageVersionInfo(fileEntry.ToFileProperties());
            newImageVersionInfo.ModifyTime = fileEntry.ModifyTime;
            logger.VerboseFormat("Processing version infos - old: {0}, new: {1}", currentCvdVersionInfo.FileVersion, newImageVersionInfo.FileVersion);

            ICollection<AddRemoveProgram> bi;
            ICollection<AddRemoveProgram> layer;
            ICollection<AddRemoveProgram> cvd;
            // The oracle returns the programs that own this path on the Pvd, Bi and layer sides.
            programOracle.Ask(fileEntry.Path, out cvd, out bi, out layer);

            var fs = GetNewImageFileSystem();
            // inLayer is true when the new image file system says the file is not in the Bi. In
            // that case ModuleReport pairs Pvd programs with layer programs instead of Bi
            // programs. The new image info is passed before the Pvd-side info.
            report.UpdateModule(item, fileEntry.Path, !fs.IsInBi(fileEntry.ToFileProperties()), newImageVersionInfo, currentCvdVersionInfo, bi, layer, cvd);
        }

        /// <summary>
        /// For example, "Foo.DLL" matches ".dll", while "foo.dll.bak" matches nothing.
        /// </summary>
        private static bool HasPeFileExtension(string fileName)
        {
            foreach (var fileExtension in peFileExtensions)
            {
                if (StringUtils.EndsWithIgnoreCase(fileName, fileExtension))
                {
                    return true;
                }
            }

            return false;
        }

        private FileVersionInfoWrapper ExtractCvdVersionInfo(FileProperties fileProperties, bool inBi)
        {
            if (inBi)
            {
                return storage.ExtractVersionInfo(GetActualImageFileSystem(), fileProperties);
            }
            return storage.ExtractVersionInfo(cvdFileSystem, fileProperties);
        }

        private FileVersionInfoWrapper ExtractNewImageVersionInfo(FileProperties fileProperties)
        {
            return storage.ExtractVersionInfo(GetNewImageFileSystem(), fileProperties);
        }

        /// <summary>
        /// Thrown by GatherIngredients when the Pvd's OS version differs from the target image or
        /// layer. SafeHandlePvd records it via AddOsMismatchPvd.
        /// </summary>
        public class OsMismatchError : Exception
        { }

        /// <summary>
        /// Thrown when the Pvd policy has NoUploads set. SafeHandlePvd records it via
        /// AddPvdWithoutData.
        /// </summary>
        public class CvdHasNoDataError : Exception
        { }
    }
}
