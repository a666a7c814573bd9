/*
 * Wraps another peer cache agent manager and forwards every property and method to it unchanged,
 * with one exception: RequestBaseImage first calls the supplied refresh action, passing the
 * wrapper itself, and only then forwards the request.
 */
using Ralsalia.Agent.BranchCasting;
using System.Collections.Generic;

namespace Ralsalia.Agent.BranchCasting
{
    public class AutoDiscoveryAgentWrapper : IPeerCacheAgentManager, IPeerCacheAgent
    {
        /// <summary>
        /// The wrapped manager that receives every forwarded call.
        /// </summary>
        private readonly IPeerCacheAgentManager decorated;
        private readonly System.Action<IPeerCacheAgentManager> refreshAction;

        public AutoDiscoveryAgentWrapper(IPeerCacheAgentManager decorated, System.Action<IPeerCacheAgentManager> refreshAction)
        {
            this.decorated = decorated;
            this.refreshAction = refreshAction;
        }

        public bool ProceedToServer
        {
            get { return decorated.ProceedToServer; }
        }

        public List<ReflectorInfo> GetPotentialBranchReflectorList()
        {
            return decorated.GetPotentialBranchReflectorList();
        }

        public ReflectorInfo GetCurrentBranchReflector()
        {
            return decorated.GetCurrentBranchReflector();
        }

        public void Startup()
        {
            decorated.Startup();
        }

        public void Shutdown()
        {
            decorated.Shutdown();
        }

        public void RequestBaseImage(long deviceId, Common.SerializedObjects.ImageInfo imageInfo, Common.Manifest.IStreamingManifest manifest, Common.FileSystem.IFileCreator fileCreator, bool initiateRetries, OnBaseImageAvailable callback, OnBaseImageEntryAvailable itemCallback)
        {
            // The refresh runs synchronously before every base image request. The action receives
            // the wrapper rather than the wrapped manager, so any calls it makes through its
            // argument, such as UpdateActiveReflectors, are forwarded in the same way and reach
            // the wrapped manager before the request does.
            refreshAction(this);
            decorated.RequestBaseImage(deviceId, imageInfo, manifest, fileCreator, initiateRetries, callback, itemCallback);
        }

        public void CancelActiveRequests()
        {
            decorated.CancelActiveRequests();
        }

        public void UpdateActiveReflectors(IList<ReflectorInfo> reflectors)
        {
            decorated.UpdateActiveReflectors(reflectors);
        }

        public bool Active
        {
            get { return decorated.Active; }
        }
    }
}
