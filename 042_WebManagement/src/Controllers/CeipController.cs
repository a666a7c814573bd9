/*
 * Reads and sets the customer experience improvement settings through the web proxy, and records
 * individual feature usage events with an optional entity id and a string dictionary of extra
 * details.
 */
#region Imports

using System.Collections.Generic;
using System.Web.Mvc;
using Ralsalia.Common.SerializedObjects;

#endregion

namespace Web.Management.Controllers
{
    public class CeipController : BaseApiController
    {
        #region HttpGets
        [HttpGet]
        public CeipInfo GetCeipInfo()
        {
            return webEnvObj.CreateProxy().GetCeipInfo();
        }
        #endregion
        #region HttpPosts

        [HttpPost]
        public bool SetCeip(CeipInfo request)
        {
            return webEnvObj.CreateProxy().SetCeip(request);
        }

        [HttpPost]
        public void CeipRecord(CeipRecordRequest request)
        {
            logger.TraceFormat("CX CeipRecord FeatureName : {0}", request.FeatureName);
            logger.TraceFormat("CX CeipRecord EntityId : {0}", request.EntityId);

            // Only the entry count of Info is logged, never its contents; a null Info skips this
            // log line.
            if (request.Info != null)
            {
                logger.TraceFormat("CX CeipRecord Info.Count : {0}", request.Info.Count);
            }

            // Info may be null here, and it is passed to the proxy as received.
            webEnvObj.CreateProxy().CeipRecord(request.FeatureName, request.EntityId, request.Info);
        }

        #region Nested type: CeipRecordRequest

        /// <summary>
        /// Request body for recording one event; EntityId and Info may both be absent.
        /// </summary>
        public class CeipRecordRequest
        {
            public string FeatureName { get; set; }
            public long? EntityId { get; set; }
            public Dictionary<string, string> Info { get; set; }
        }

        #endregion

        #endregion
    }
}
