/*
 * Sends branch-reflector and device commands for lists of container ids: sync, resume and suspend
 * networking, restart, cache rebuild, peer acceptance, and enabling or disabling the reflector.
 * Fetching settings gathers drive, subnet and container data in parallel and picks which drive
 * index holds the cache. Saving turns that index back into a lowercase drive letter. The
 * ConfigObject type carries this data both ways.
 */
#region Imports

using System;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Web.Mvc;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.Core.Search;

#endregion

namespace Web.Management.Controllers
{
    public class BranchReflectorController : BaseApiController
    {
        #region Public methods

        [HttpPost]
        public void Sync(ItemIdsRequest req)
        {
            logger.DebugFormat("Sync. Total: {0} Devices.", req.ItemIds.Count());
            // Every raw id becomes a ContainerId; the true flag is passed on with the wake-up
            // request.
            webEnvObj.CreateProxy().WakeUpContainer(req.ItemIds.Select(x => new ContainerId(x)).ToList(), true);
        }

        [HttpPost]
        public void ResumeNetworkOperation(ItemIdsRequest req)
        {
            logger.DebugFormat("ResumeNetworkOperation. Total: {0} Devices.", req.ItemIds.Count());
            webEnvObj.CreateProxy().ResumeContainers(req.ItemIds.Select(x => new ContainerId(x)).ToList());
        }

        [HttpPost]
        public void SuspendNetworkOperation(ItemIdsRequest req)
        {
            logger.DebugFormat("SuspendNetworkOperation. Total: {0} Devices.", req.ItemIds.Count());
            webEnvObj.CreateProxy().SuspendContainers(req.ItemIds.Select(x => new ContainerId(x)).ToList());
        }

        [HttpPost]
        public void RestartDevices(ItemIdsRequest req)
        {
            logger.DebugFormat("RestartDevices. Total: {0} Devices.", req.ItemIds.Count());
            webEnvObj.CreateProxy().RestartContainers(req.ItemIds.Select(x => new ContainerId(x)).ToList());
        }

        [HttpPost]
        public void RebuildLocalCache(ItemIdsRequest req)
        {
            logger.DebugFormat("RebuildLocalCache. Total: {0} Devices.", req.ItemIds.Count());
            webEnvObj.CreateProxy().RebuildLocalCache(req.ItemIds.Select(x => new ContainerId(x)).ToList());
        }

        [HttpPost]
        public void RejectPeers(ItemIdsRequest req)
        {
            logger.DebugFormat("RejectPeers. Total: {0} Devices.", req.ItemIds.Count());
            // RejectPeers and AcceptPeers share one proxy call and differ only in the flag: true
            // pauses the reflector, false lets it accept peers again.
            webEnvObj.CreateProxy().PauseBranchReflector(req.ItemIds.Select(x => new ContainerId(x)).ToList(), true);
        }

        [HttpPost]
        public void AcceptPeers(ItemIdsRequest req)
        {
            logger.DebugFormat("AcceptPeers. Total: {0} Devices.", req.ItemIds.Count());
            webEnvObj.CreateProxy().PauseBranchReflector(req.ItemIds.Select(x => new ContainerId(x)).ToList(), false);
        }

        [HttpPost]
        public void EnableBranchReflector(CvdsWithTypeRequest req)
        {
            logger.DebugFormat("EnableBranchReflector. Total: {0} Devices.", req.GetAllCvdsContainerIds());
            // The CVD variant takes container ids from the typed request rather than from a raw id
            // list.
            webEnvObj.CreateProxy().EnableBranchReflector(req.GetAllCvdsContainerIds(), true);
        }

        [HttpPost]
        public void CvdDisableBranchReflector(CvdsWithTypeRequest req)
        {
            logger.DebugFormat("DisableBranchReflector. Total: {0} Devices.", req.GetAllCvdsContainerIds());
            webEnvObj.CreateProxy().EnableBranchReflector(req.GetAllCvdsContainerIds(), false);
        }

        [HttpPost]
        public void DisableBranchReflector(ItemIdsRequest req)
        {
            logger.DebugFormat("DisableBranchReflector. Total: {0} Devices.", req.ItemIds.Count());
            webEnvObj.CreateProxy().EnableBranchReflector(req.ItemIds.Select(x => new ContainerId(x)).ToList(), false);
        }

        [HttpPost]
        public ConfigObject FetchConfigureParams(ItemIdRequest req)
        {
            logger.TraceFormat("FetchConfigureParams. BR ID {0} .", req.ItemId);
            var proxy = webEnvObj.CreateProxy();
            // The three lookups run as separate tasks on the same proxy, each for the same
            // container id.
            var getDriveInfosTask = Task.Factory.StartNew(() => proxy.GetContainerCharacteristics(new ContainerId(req.ItemId)));
            var getSubnets = Task.Factory.StartNew(() => proxy.GetBranchReflectorSubnets(new ContainerId(req.ItemId)));

            var getContainerInfo = Task.Factory.StartNew(() => proxy.GetContainerInfo(new ContainerId(req.ItemId)));
            // WaitAll blocks until all three finish; if any task faults it throws an
            // AggregateException, and no ConfigObject is built.
            Task.WaitAll(getDriveInfosTask, getSubnets, getContainerInfo);

            return new ConfigObject()
            {
                Id = new ContainerId(req.ItemId),
                DriveInfos = getDriveInfosTask.Result.MachineInventory.FixedDrives,
                Subnets = getSubnets.Result,
                MaxConnections = getContainerInfo.Result.MaxConnections,
                CacheSizeGb = getContainerInfo.Result.BranchReflectorCacheSize,
                DiskNumber = GetCurrentCacheDriveIndex(getContainerInfo.Result, getDriveInfosTask.Result.MachineInventory.FixedDrives)
            };
        }

        /// <summary>
        /// Chooses the index of the drive that holds the cache. First it takes the first drive
        /// whose lowercased name contains the stored cache drive text, then the first system
        /// partition, and otherwise 0. For example, cache drive "d" with drives "C:\" and "D:\"
        /// gives 1, because "d:\" contains "d".
        /// </summary>
        private static int GetCurrentCacheDriveIndex(ContainerInfo device, DriveInformation[] drives)
        {
            if (device.BranchReflectorCacheDrive != null)
            {
                for (var i = 0; i < drives.Count(); i++)
                {
                    if (drives[i].Name.ToLower().Contains(device.BranchReflectorCacheDrive))
                    {
                        return i;
                    }
                }
                
            }

            // Runs when no cache drive is stored or no name matched, so the system partition
            // becomes the default choice.
            for (var i = 0; i < drives.Count(); i++)
            {
                if (drives[i].IsSystemPartition)
                {
                    return i;
                }
            }
            
            return 0;
        }
        
        public void ConfigureBranchReflector(ConfigObjectRequest req)
        {
            // The inverse of GetCurrentCacheDriveIndex: DiskNumber must be a valid index into
            // DriveInfos, and only the first character of that drive's name, lowercased, is sent.
            // For example "D:\" becomes "d".
            this.webEnvObj.CreateProxy().ConfigureBranchReflector(req.Config.Id, req.Config.MaxConnections, req.Config.CacheSizeGb, req.Config.Subnets, req.Config.DriveInfos[req.Config.DiskNumber].Name.Substring(0, 1).ToLower());
        }

        #region Nested type: ConfigObject

        /// <summary>
        /// Settings payload returned by FetchConfigureParams and sent back inside
        /// ConfigObjectRequest when saving.
        /// </summary>
        public class ConfigObject
        {
            #region Public properties

            public DriveInformation[] DriveInfos { get; set; }

            public string[] Subnets { get; set; }

            public int MaxConnections { get; set; }
            

            public int CacheSizeGb { get; set; }

            /// <summary>
            /// Index into DriveInfos, not a physical disk number; saving depends on it pointing at
            /// an existing entry.
            /// </summary>
            public int DiskNumber { get; set; }

            public ContainerId Id { get; set; }

            #endregion
        }

        #endregion

        #region Nested type: ConfigObjectRequest

        public class ConfigObjectRequest
        {

            #region Public properties

            public ConfigObject Config { get; set; }

            #endregion
        }

        #endregion

        #endregion

    }
}
