/*
 * Peer cache manager that stays inactive: Active and ProceedToServer are false, both reflector
 * queries return null, and lifecycle and update calls do nothing.
 */
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent.BranchCasting {
    public class EmptyPeerCacheAgent : IPeerCacheAgentManager {
        public bool Active {
            get { return false; }
        }

        public bool ProceedToServer {
            get { return false; }
        }

        /// <summary>
        /// Callers receive null here, not an empty list.
        /// </summary>
        public List<ReflectorInfo> GetPotentialBranchReflectorList() {
            return null;
        }

        public ReflectorInfo GetCurrentBranchReflector() {
            return null;
        }

        public void Startup() {
        }

        public void Shutdown() {
        }

        /// <summary>
        /// The callback runs synchronously with FileNotFound before this method returns, and
        /// itemCallback is never invoked.
        /// </summary>
        public void RequestBaseImage(long deviceId, ImageInfo imageInfo, IStreamingManifest manifest, IFileCreator fileCreator, bool initiateRetries, OnBaseImageAvailable callback, OnBaseImageEntryAvailable itemCallback) {
            callback(Common.ServerError.FileNotFound);
        }

        public void CancelActiveRequests() {
        }

        public void UpdateAddressList(AgentInformation[] reflectors) {
        }

        public void UpdateActiveReflectors(IList<ReflectorInfo> reflectors) {
        }
    }
}
