/*
 * Contract for building empty, forced or normal upload manifests through void calls, and for
 * adjusting the next server manifest from a list of partial upload failures.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Shims;

namespace Ralsalia.Desktop.Service
{
    public interface IUploadManifestMolder
    {
        void MoldEmptyUploadManifest();
        void MoldForceUploadManifest();
        void MoldUploadManifest();
        void FixNextServerManifest(IList<UploadPartiallySucceededInfo> failures);
    }
}
