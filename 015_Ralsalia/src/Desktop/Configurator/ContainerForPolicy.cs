/*
 * Provides an IContainer whose only computed member is Policy, which reads and deserializes a
 * DesktopPolicy from an XML file at a fixed path on every access. All the other properties are
 * plain auto-properties. Those with public setters (RestoredServerCvd, ConnectedServerId,
 * FinishedDynamicSetUpload, FinishedLoginSetUpload, ShouldRefreshCvd) simply hold whatever a
 * caller last stored. Those with private setters can be changed only from inside this class, so
 * callers can read them but not change them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Configurator
{
    class ContainerForPolicy : IContainer
    {
        public PvdInfo LocalCvd
        {
            get; private set;
        }

        public PvdInfo ServerCvd
        {
            get; private set;
        }

        /// <summary>
        /// Callers may assign this, and the class keeps whatever value was last stored.
        /// </summary>
        public PvdInfo RestoredServerCvd
        {
            get;
            set;
        }

        /// <summary>
        /// Callers may assign this freely, and the class applies no validation to the value.
        /// </summary>
        public string ConnectedServerId
        {
            get; set;
        }

        public string LastServerId
        {
            get; private set;
        }

        /// <summary>
        /// A plain flag with a public setter, so whoever drives the upload sets and clears it; the
        /// class never changes it on its own.
        /// </summary>
        public bool FinishedDynamicSetUpload
        {
            get;
            set;
        }

        public bool FinishedLoginSetUpload
        {
            get;
            set;
        }

        public bool ShouldRefreshCvd
        {
            get; set;
        }

        /// <summary>
        /// No caching: every read checks the disk and deserializes again, so edits to the file show
        /// on the next read, and each access pays the full parse cost.
        /// </summary>
        public DesktopPolicy Policy
        {
            get
            {
                string policyFile = "c:\\ralsalia volume information\\policy.xml";
                // A missing file is reported as a plain Exception carrying the full path, rather
                // than as a null policy, so callers must be ready to catch it on any read.
                if (!File.Exists(policyFile))
                {
                    throw new Exception("No policy file: " + policyFile);
                }

                return XmlUtils.XmlDeserializeObject<DesktopPolicy>(policyFile);
            }
        }

        public ICollection<string> PolicyVolumes
        {
            get; private set;
        }

        public EndPointImageInfo CurrentEndPointImageInfo
        {
            get; private set;
        }

        public IContainerCharacteristicsFetcher CharacteristicsFetcher
        {
            get; private set;
        }

        public IStreamingManifest PvdManifest
        {
            get; private set;
        }

        public bool AfterBoot
        {
            get; private set;
        }

        public bool LightScanMode
        {
            get; private set;
        }

        public void SetLightScanMode()
        {
            throw new NotImplementedException();
        }

        public bool InStartup
        {
            get; private set;
        }

        public void FinishedStartup()
        {
            throw new NotImplementedException();
        }

        public void CleanPvdState()
        {
            throw new NotImplementedException();
        }

        public void ForgetCurrentBaseImage()
        {
            throw new NotImplementedException();
        }

        public void ClearStreamingModeIfNeeded()
        {
            throw new NotImplementedException();
        }

        public void SaveLocalPvd()
        {
            throw new NotImplementedException();
        }

        public void SaveAsLocalPvd(PvdInfo cvdInfo)
        {
            throw new NotImplementedException();
        }

        public void FinishUpload()
        {
            throw new NotImplementedException();
        }

        public void MarkLightScan()
        {
            throw new NotImplementedException();
        }

        public void MarkFullScan()
        {
            throw new NotImplementedException();
        }

        public void MarkFailure()
        {
            throw new NotImplementedException();
        }

        public void ResetFailureCounter()
        {
            throw new NotImplementedException();
        }

        public ServerError UpdateServerPvd()
        {
            throw new NotImplementedException();
        }

        public void AnnouncePersistently(Announcement announcement, string details)
        {
            throw new NotImplementedException();
        }

        public bool GetPersistedAnnouncement(out Announcement announcement, out string details)
        {
            throw new NotImplementedException();
        }

        public void RemovePersistedAnnouncement()
        {
            throw new NotImplementedException();
        }

        public void CleanCommitFlags()
        {
            throw new NotImplementedException();
        }

        public bool ShouldCommitBaseImage { get; private set; }
        public bool ShouldCommitRestore { get; private set; }
        public bool ShouldCommitRestoreUserData { get; private set; }
        public bool ShouldCommitDriverLibrary { get; private set; }
        public bool ShouldCommit { get; private set; }
        /// <summary>
        /// Nullable, so callers must handle the case where it holds no value.
        /// </summary>
        public CommitOperation? NextCommitOperation { get; private set; }
        public void SetCommitDriverLibrary()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Read-only to callers; only this class can replace the Gofer instance.
        /// </summary>
        public IGofer Gofer { get; private set; }
        public BiInfo[] ActualImagesInfo { get; private set; }
        public BiInfo[] PendingImagesInfo { get; private set; }
        public void SaveActualImagesInfo(BiInfo[] biInfo)
        {
            throw new NotImplementedException();
        }

        public bool HasNetworkComponentUpdate { get; private set; }
        public void Abort(bool graceful)
        {
            throw new NotImplementedException();
        }

        public void MarkLayersWarmup()
        {
            throw new NotImplementedException();
        }

        public IDeployImageOperationParams DeployImageOperationParams
        {
            get;
            private set;
        }

        public bool ShouldDownloadAppOnly()
        {
            throw new NotImplementedException();
        }
    }
}
