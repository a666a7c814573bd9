/*
 * Backs a revert-to-snapshot wizard: list a CVD's archives, validate a chosen snapshot against a
 * device, then commit the revert, each through a new service proxy. Validation and commit both
 * pass the request's DomainInfo to WebScrambler.ScrambleCredentails first and then forward that
 * same object, without using any return value.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using Web.Common;
using Web.Management.Core.Utils;
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Controllers
{
    public class RevertToSnapshotWizardController : BaseApiController
    {
        /// <summary>
        /// Commit payload; ToString exists so the whole request can be written to the trace log.
        /// </summary>
        public class RevertToSnapshotRequest
        {
            public long CvdId { get; set; }
            public ExtendedArchiveInfo SnapshotInfo {get;set;}
            public DomainInfo DomainInfo {get;set;}
            public bool RestoreSysOnly {get;set;}

            public override string ToString()
            {
                return string.Format("<Pvd={0}, Snapshot={1}, DomainName={2}, RestoreSysOnly={3}>",
                    CvdId, SnapshotInfo, DomainInfo, RestoreSysOnly);
            }
        }

        /// <summary>
        /// Unlike the commit request, this one names its target by DeviceId, which is wrapped as a
        /// ContainerId rather than a PvdId.
        /// </summary>
        public class ValidateRevertToSnapshotRequest
        {
            public long DeviceId { get; set; }
            public ExtendedArchiveInfo SnapshotInfo { get; set; }
            public DomainInfo DomainInfo { get; set; }
            public bool RestoreSysOnly { get; set; }

            public override string ToString()
            {
                return string.Format("<Device ID={0}, Snapshot={1}, DomainName={2}, RestoreSysOnly={3}>",
                    DeviceId, SnapshotInfo, DomainInfo, RestoreSysOnly);
            }
        }

        public IList<ExtendedArchiveInfo> GetCvdArchives(long cvdId)
        {
            return webEnvObj.CreateProxy().GetCvdArchives(new PvdId(cvdId));
        }

        [HttpPost]
        public TaskInfo RevertToSnapshot(RevertToSnapshotRequest request)
        {
            logger.TraceFormat("Commit Revert to snapshot: {0}", request);

            // Must run before the proxy call because the same DomainInfo instance is what gets
            // sent to the service.
            WebScrambler.ScrambleCredentails(request.DomainInfo, webEnvObj);

            TaskInfo revertToSnapshotTaskInfo =
                webEnvObj.CreateProxy().RevertToSnapshot(new PvdId(request.CvdId), request.SnapshotInfo, request.DomainInfo, request.RestoreSysOnly, true);
            
            return revertToSnapshotTaskInfo;
        }

        [HttpPost]
        public ValidationResult ValidateRevertToSnapshot(ValidateRevertToSnapshotRequest validationParams)
        {
            logger.TraceFormat("Validate Revert to snapshot: {0}", validationParams);
            
            WebScrambler.ScrambleCredentails(validationParams.DomainInfo, webEnvObj);

            // The ValidationResult is passed back unchanged for the client to inspect.
            ValidationResult validate =
                webEnvObj.CreateProxy().ValidateRevertToSnapshot(new ContainerId(validationParams.DeviceId), validationParams.SnapshotInfo, validationParams.DomainInfo, validationParams.RestoreSysOnly);

            return validate;
        }
    }
}
