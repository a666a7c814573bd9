using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.Core.Search;

namespace Web.Management.Controllers
{
	public class ServerController : BaseApiController
	{
        public class GatewayIdsRequest
        {
            public int[] ItemIds { get; set; }
        }


        /// <summary>
        /// ItemIds arrive as long, but the proxy takes int, so the actions narrow them.
        /// </summary>
        public class StopStartServersRequest : ItemIdsRequest
        {
            public bool Start { get; set; }
        }

        public class CollectServersReportsRequest
        {
            public int ServerId { get; set; }

            public SysreportCollectionInfo Info { get; set; }
        }

        public class ConfigRequest
        {
            public int ServerId { get; set; }

            public string NewPath { get; set; }
        }

        /// <summary>
		/// Gets server nodes.
		/// </summary>
		/// <param name="gp">The grid parameters.</param>
		public QueryPage<ServerNode> NextServers(GridParams gp)
		{
			var pp = GetPageProperties(gp);
			
			return webEnvObj.CreateProxy().NextServers(pp);
		}

        /// <summary>
		/// Gets server nodes.
		/// </summary>
		/// <param name="gp">The grid parameters.</param>
        public QueryPage<CombinedMgmtNode> NextMongoServerNodes(GridParams gp)
		{
			var pp = GetPageProperties(gp);

			return webEnvObj.CreateProxy().NextMongoServerNodes(pp);
		}

        /// <summary>
        /// Gets gateway server nodes.
        /// </summary>
        /// <param name="gp">The grid parametes.</param>
        public QueryPage<GatewayServerNode> NextGatewayServers(GridParams gp)

        {
            var pp = GetPageProperties(gp);

            return webEnvObj.CreateProxy().NextGatewayServers(pp);
        }

        /// <summary>
        /// Removes Gateway servers from the given list of Gateway ids.
        /// </summary>
        /// <param name="request"></param>
        public void RemoveGatewayServers(GatewayIdsRequest request)
        {
            webEnvObj.CreateProxy().RemoveGatewayServers(request.ItemIds);
        }

        /// <summary>
        /// Updates the server node configuration.
        /// </summary>
        /// <param name="node">Edited server node</param>
        public ServerNode UpdateServerConfiguration(ServerNode node)
        {
            return webEnvObj.CreateProxy().ConfigureServer(node);
        }

        /// <summary>
        /// Updates the gateway server configuration.
        /// </summary>
        /// <param name="node">Edited gateway server node</param>
        public GatewayServerNode UpdateGatewayConfiguration(GatewayServerNode node)
        {
            return webEnvObj.CreateProxy().ConfigureGateway(node);
        }

        /// <summary>
        /// Removes the specified servers.
        /// </summary>
        /// <param name="req">The specified servers to remove.</param>
        public void RemoveServers(ItemIdsRequest req)
        {
            // In the default unchecked context, an id outside the int range wraps around instead
            // of throwing.
            webEnvObj.CreateProxy().RemoveServers(req.ItemIds.Select(x => (int)x).ToList());
        }

        /// <summary>
        /// Starts or stops the specified servers.
        /// </summary>
        /// <param name="req">Specifies which servers to start/stop.</param>
        public IList<ServerNode> StartStopServers(StopStartServersRequest req)
        {
            // Start = true starts the listed servers and false stops them. The nodes returned are
            // those the proxy hands back.
            return webEnvObj.CreateProxy().StartStopServers(req.ItemIds.Select(x => (int)x).ToList(), req.Start);
        }

        /// <summary>
        /// Performs Mongo DB upgrade server configuration.
        /// </summary>
        [HttpPost]
        public void ConfigureManagement(ConfigRequest req)
        {
            webEnvObj.CreateProxy().MoveSis2Data(req.ServerId, req.NewPath);
        }

        [HttpPost]
        public void CollectServerSysReport(CollectServersReportsRequest request)
        {
            logger.DebugFormat("CollectServerSysReport. {0} Server.", request.ServerId);
            
            // info is the same object as request.Info, so the scrambled password is what gets
            // forwarded. Info must not be null.
            SysreportCollectionInfo info = request.Info;
            Scrambler scrambler = new Scrambler();

            // A null or empty password is forwarded unchanged. Any other password is replaced by
            // its scrambled form before it leaves this method.
            if (!string.IsNullOrEmpty(info.Password))
            {
                info.Password = scrambler.Scramble(info.Password); 
            }

            webEnvObj.CreateProxy().CollectServerSysReport(request.ServerId, request.Info);
        }
    }
}
