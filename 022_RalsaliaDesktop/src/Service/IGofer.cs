/*
 * Declares the gofer contract. It returns manifests for base images, machine versions and profile
 * mount points, plus machine manifest UIDs, a domain join blob and minimal sets. It also returns
 * macro dictionaries, hard link stores, machine inventory, certificates, DLL product ids, PVD and
 * BI info, policy and prefetch stats. It stores named objects, cleans its cache, downloads an
 * installer, reports events, verifies approval and authenticates.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public interface IGofer
    {
        IStreamingManifest GetBiManifest(ImageIdentifier biIdentifier);
        IStreamingManifest GetMachineManifest(ImageVersion version);
        IManifest GetProfileManifest(string mountPoint);
        Signature GetMachineManifestUid(ImageVersion imageVer);
        string GetDomainJoinBlob();
        ImageArea GetMinimalSet();
        DynamicMinimalSet GetDynamicMinimalSet();
        void SetObject(string name, object obj);
        /// <summary>
        /// V is constrained to reference types, so null is always a possible result of
        /// GetCvdObject.
        /// </summary>
        V GetCvdObject<V>(string fileName) where V : class;
        /// <summary>
        /// GetMacroDictionary, GetHardLinkStore and GetMachineInventory each come in two forms: one
        /// with an ImageIdentifier and one without.
        /// </summary>
        List<MacroExpansion> GetMacroDictionary();
        List<MacroExpansion> GetMacroDictionary(ImageIdentifier image);
        HardLinkStore GetHardLinkStore();
        HardLinkStore GetHardLinkStore(ImageIdentifier image);
        MachineInventory GetMachineInventory();
        MachineInventory GetMachineInventory(ImageIdentifier image);
        CertificateBundle GetCertificateBundle();
        DllProductId[] GetDllProductIds();
        PvdInfo GetPvdInfo(PvdInfo localPvdInfo);
        BiInfo[] GetBiInfo(ImageIdentifier[] imageIdentifier);
        DesktopPolicy GetPolicy(PolicyIdentifier policyIdentifier);
        WindowsPrefetchStats GetWindowsPrefetchStats();
        void CleanCache();
        void DownloadInstaller(string path);
        void ReportEvent(SingleEvent singleEvent);
        void VerifyImageOperationApproval();
        /// <summary>
        /// Authenticate returns results only through its two out parameters, which must both be
        /// assigned on every normal return.
        /// </summary>
        void Authenticate(ContainerCharacteristics characteristics, string serverHost, string username,
            string password, out AuthenticationInfo authInfo, out ServerError serverError);
    }
}
