using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.Common
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Admin;

    /// <summary>
    /// Adapting Admin API connection to the integrity tool requirements
    /// </summary>
    internal class IntegrityAdminApiConnector : AdminApiConnector, IDisposable
    {
        /// <summary>The PVD ID of the target CVD</summary>
        private readonly PvdId pvdId;

        /// <summary>
        /// Create a specialized Admin-API connector for integrity checking
        /// </summary>
        /// <param name="mgmtServerAddr">The management server address</param>
        /// <param name="pvdId">Target CVD</param>
        public IntegrityAdminApiConnector(string mgmtServerAddr, long pvdId) : base(mgmtServerAddr)
        {
            // The raw long is wrapped once in the constructor so that every server call uses the
            // same PvdId.
            this.pvdId = new PvdId(pvdId);
        }

        /// <summary>
        /// Check whether already in fix-mode or go into fix-mode if possible
        /// </summary>
        /// <returns>failure reason, or <code>null</code> if already/now in fix mode</returns>
        public string PrepareForCvdIntegrityFixMode()
        {
            // A null result means success, both when fix-mode was just entered and when the CVD
            // was already in it.
            return serverCfg.PrepareForCvdFixMode(pvdId);
        }

        /// <summary>
        /// Resume CVD from integrity fix mode
        /// </summary>
        /// <param name="leaveSuspended">Whether to suspend after fix-mode</param>
        /// <param name="dataSignatures">Data files signatures to set to database</param>
        /// <param name="metaSignatures">Metadata files signatures to set to database</param>
        /// <remarks><code>PrepareForCvdFixMode</code> must have returned with success before this
        /// method is called</remarks>
        public void FinishCvdIntegrityFixMode(bool leaveSuspended, IList<Signature> dataSignatures, IList<Signature> metaSignatures)
        {
            this.serverCfg.FinishCvdFixMode(this.pvdId, leaveSuspended, dataSignatures, metaSignatures);
        }

        /// <summary>
        /// Force full-backup on target CVD
        /// </summary>
        /// <remarks><code>PrepareForCvdFixMode</code> must have returned with success before this
        /// method is called</remarks>
        public void ForceUpload()
        {
            ManagementCvdInfo cvdInfo = this.serverCfg.GetCvdInfo(this.pvdId);
            // This reads the CVD info again on every call; it assumes the CVD has a container,
            // because ContainerId is not checked for null here.
            this.serverCfg.ForceUpload(cvdInfo.ContainerId);
        }

        /// <summary>
        /// Check whether target CVD has no active device
        /// </summary>
        /// <returns><code>true</code> iff target CVD has no active device</returns>
        public bool NoActiveContainers()
        {
            ManagementCvdInfo cvdInfo = this.serverCfg.GetCvdInfo(this.pvdId);
            // If there is no CVD info or no container, nothing can be active, so this counts as
            // suspended.
            if (cvdInfo == null || cvdInfo.ContainerId == null)
            {
                return true;
            }

            ContainerInfo cvdContainer = this.serverCfg.GetContainerInfo(cvdInfo.ContainerId);
            if (cvdContainer == null)
            {
                // A container the server no longer reports is also treated as having no active
                // device.
                return true;
            }

            return cvdContainer.State == (int)ContainerMode.ManuallySuspended;
        }

        /// <summary>
        /// Dispose of the connector
        /// </summary>
        public void Dispose()
        {
            // Dispose only shuts down the base connection, so a connector must not be reused after
            // a using block ends.
            this.Shutdown();
        }
    }
}
