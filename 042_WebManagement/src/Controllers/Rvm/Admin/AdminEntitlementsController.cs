/*
 * Admin Web API controller for entitlements that binds request bodies into nested DTO classes and
 * forwards their fields to the EntitlementsService held in the base class's service member.
 * Create, duplicate and update each log the request's ToString, then unpack one request object
 * into a long positional argument list. Validation and the bulk fetch bypass the service: they
 * open a web RVM proxy through webEnvObj and dispose it when the call returns. Listing, member
 * search and delete are thin pass-throughs to the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Ralsalia.Common;
using System.Drawing.Imaging;
using System.Web;
using Web.Management.Core;
using Web.Management.Core.Search;
using Web.Management.Services.Rvm.Ver1_0;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common.Proxy;
using Web.Common;
using Web.Management.Services;
using Web.Management.Core.Utils;


namespace Web.Management.Controllers.Rvm.Admin
{
    public class AdminEntitlementsController : AdminRestApiController<EntitlementsService>
    {
        /// <summary>
        /// Body wrapper for FetchEntitlements; Ids becomes the value list of an In filter on the
        /// entitlement GUID.
        /// </summary>
        public class GuidIdsRequest
        {
            public IList<Guid> Ids { get; set; }
        }

        /// <summary>
        /// Request body for creating an entitlement, and the base class of
        /// UpdateEntitlementRequest, so Put and Duplicate bind the same fields plus EntitlementId.
        /// </summary>
        public class CreateEntitlementRequest
        {
            /// <summary>
            /// Starts both layer lists empty, so a body that leaves them out still hands the
            /// service lists rather than null.
            /// </summary>
            public CreateEntitlementRequest()
            {
                this.AddedAppLayers = new List<ImageIdentifier>();
                this.RemovedAppLayers = new List<ImageIdentifier>();
            }

            public IList<ActiveDirectoryEntity> AdEntities { get; set; }
            public Guid SourceVmId { get; set; }
            public Guid RestrictionId { get; set; }
            public PolicyIdentifier CvdPolicyIdentifier { get; set; }
            public ImageIdentifier BaseLayer { get; set; }
            public List<ImageIdentifier> AddedAppLayers { get; set; }
            /// <summary>
            /// Only Put and Duplicate forward RemovedAppLayers; Post ignores it.
            /// </summary>
            public List<ImageIdentifier> RemovedAppLayers { get; set; }
            public DomainInfo DomainInfo { get; set; }
            public string Name { get; set; }
            public string Url { get; set; }
            public string PolicyNames { get; set; }
            public string CertTemplate { get; set; }
            public bool RootCaCerts { get; set; }
            public bool Reuse { get; set; }
            /// <summary>
            /// The MAC address range travels as two longs and is passed on unchanged. This code
            /// does not check that start is below end.
            /// </summary>
            public long MacAddressRangeStart { get; set; }
            public long MacAddressRangeEnd { get; set; }

            /// <summary>
            /// Used only for debug logging. It leaves out PolicyNames, CertTemplate, RootCaCerts,
            /// Reuse and both layer lists, and it formats AdEntities through the list object's own
            /// ToString rather than item by item.
            /// </summary>
            public override string ToString()
            {
                return string.Format("[Users={0}, SourceVmId={1}, RestrictionId={2}, CVD upload policy ={3}, Base layer ={4}, Domain Info={5}, Name={6}, MacAddressRangeStart={7}, MacAddressRangeEnd={8}, Url={9}]",
                    AdEntities, SourceVmId,RestrictionId,CvdPolicyIdentifier, BaseLayer, DomainInfo, Name, MacAddressRangeStart, MacAddressRangeEnd, Url);
            }
        }

    



        public class UpdateEntitlementRequest : CreateEntitlementRequest
        {
            public Guid EntitlementId { get; set; }

            /// <summary>
            /// A shorter log form: the AdEntities list is printed under the label UserId, and Url,
            /// the MAC range and the policy and certificate fields are left out.
            /// </summary>
            public override string ToString()
            {
                return string.Format("[EntitlementId={0}, UserId={1}, SourceVmId={2}, RestrictionId={3}, CVD upload policy ={4}, Base layer ={5},Domain Info={6}, Name={7}]",
                    EntitlementId, AdEntities, SourceVmId,RestrictionId, CvdPolicyIdentifier, BaseLayer, DomainInfo, Name);
            }
        }

        /// <summary>
        /// Body for Validate. The source VM, the base layer and the layers to add are enough to
        /// check a layer assignment without a saved entitlement.
        /// </summary>
        public class ValidateEntitlementRequest
        {
            public ValidateEntitlementRequest()
            {
                this.AddedAppLayers = new List<ImageIdentifier>();
            }

            public Guid SourceVmId { get; set; }
            public ImageIdentifier BaseLayer { get; set; }
            public List<ImageIdentifier> AddedAppLayers { get; set; }

            /// <summary>
            /// Logs only the number of added layers, reporting 0 when the list is null.
            /// </summary>
            public override string ToString()
            {
                return string.Format("[SourceVmId={0}, Base layer ={1}, App Layers={2}]",
                    SourceVmId, BaseLayer, (AddedAppLayers != null ? AddedAppLayers.Count : 0));
            }
        }

        public class DomainInfoRequest
        {
            public DomainInfo DomainInfo { get; set; }

            public override string ToString()
            {
                return string.Format("[DomainInfo={0}]",
                    DomainInfo);
            }
        }
        
        /// <summary>
        /// Pages entitlements for the grid by passing GridParams straight to the service.
        /// </summary>
        public IQueryPage<RvmEntitlementInfo> NextEntitlements(GridParams gridParams)
        {
            return service.NextEntitlements(gridParams);
        }
        
        public void Delete(ItemGuidsRequest itemGuidsRequest)
        {
            // Logs the first GUID when the list has items and the count otherwise, which is then
            // 0. With several GUIDs, only the first appears in the message, but all of them are
            // passed to the service.
            logger.DebugFormat("Deleting {0} entitlement(s)", itemGuidsRequest.Guids.Any() ? itemGuidsRequest.Guids.First().ToString() : itemGuidsRequest.Guids.Count().ToString());
            service.DeleteEntitlements(itemGuidsRequest.Guids);
        }

        /// <summary>
        /// Forwards every create field in the order AdminCreateEntitlement expects. The arguments
        /// are positional, so adding a field means keeping this list and the service signature in
        /// step.
        /// </summary>
        public RvmEntitlementInfo Post(CreateEntitlementRequest createEntitlementRequest)
        {
            logger.DebugFormat("Creating entitlement: {0}", createEntitlementRequest.ToString());

            RvmEntitlementInfo entitlementInfo = service.AdminCreateEntitlement(createEntitlementRequest.AdEntities, 
                                                                                createEntitlementRequest.SourceVmId,
                                                                                createEntitlementRequest.RestrictionId,
                                                                                createEntitlementRequest.CvdPolicyIdentifier,
                                                                                createEntitlementRequest.BaseLayer,
                                                                                createEntitlementRequest.AddedAppLayers,
                                                                                createEntitlementRequest.DomainInfo,
                                                                                createEntitlementRequest.Name,
                                                                                createEntitlementRequest.Url,
                                                                                createEntitlementRequest.PolicyNames,
                                                                                createEntitlementRequest.CertTemplate,
                                                                                createEntitlementRequest.RootCaCerts,
                                                                                createEntitlementRequest.Reuse,
                                                                                createEntitlementRequest.MacAddressRangeStart,
                                                                                createEntitlementRequest.MacAddressRangeEnd);
            return entitlementInfo;
        }

        /// <summary>
        /// Takes the same argument list as Put, with EntitlementId first. The service, not this
        /// method, decides how the existing entitlement and the given fields are combined into the
        /// returned entitlement.
        /// </summary>
        [HttpPost]
        public RvmEntitlementInfo Duplicate(UpdateEntitlementRequest duplicateEntitlementRequest)
        {
            logger.DebugFormat("duplicating entitlement: {0}", duplicateEntitlementRequest.ToString());

            RvmEntitlementInfo entitlementInfo = service.AdminDuplicateEntitlement(duplicateEntitlementRequest.EntitlementId,
                                                                                duplicateEntitlementRequest.AdEntities,
                                                                                duplicateEntitlementRequest.SourceVmId,
                                                                                duplicateEntitlementRequest.RestrictionId,
                                                                                duplicateEntitlementRequest.CvdPolicyIdentifier,
                                                                                duplicateEntitlementRequest.BaseLayer,
                                                                                duplicateEntitlementRequest.AddedAppLayers,
                                                                                duplicateEntitlementRequest.RemovedAppLayers,
                                                                                duplicateEntitlementRequest.DomainInfo,
                                                                                duplicateEntitlementRequest.Name,
                                                                                duplicateEntitlementRequest.Url,
                                                                                duplicateEntitlementRequest.PolicyNames,
                                                                                duplicateEntitlementRequest.CertTemplate,
                                                                                duplicateEntitlementRequest.RootCaCerts,
                                                                                duplicateEntitlementRequest.Reuse,
                                                                                duplicateEntitlementRequest.MacAddressRangeStart,
                                                                                duplicateEntitlementRequest.MacAddressRangeEnd);
            return entitlementInfo;
        }
        
        [HttpPost]
        public ValidationResult Validate(ValidateEntitlementRequest validateEntitlementRequest)
        {
            // Logs at trace rather than debug level, and the request's ToString keeps the message
            // down to a layer count.
            logger.TraceFormat("validate entitlement: {0}", validateEntitlementRequest.ToString());

            using (IWebRvmProxy webRvmProxy = webEnvObj.CreateWebRvmProxy())
            {
                // The proxy's result is cast to ValidationResult, so a different runtime type
                // would throw InvalidCastException here.
                ValidationResult validationResult = (ValidationResult)webRvmProxy.ValidateLayersAssignmentToEntitlement(validateEntitlementRequest.SourceVmId,
                                                                                                      validateEntitlementRequest.BaseLayer,
                                                                                                      validateEntitlementRequest.AddedAppLayers);
                return validationResult;
            }
        }
        
        [HttpPost]
        public ValidationResult ValidateDomainInfo(DomainInfo domainInfo)
        {
            // Logs only the OU and domain name, so the password is never written to the log.
            logger.DebugFormat("validate domain info for entitlement: ou = {0}, domain name ={1}", domainInfo.OU, domainInfo.DomainName);

            using (IWebRvmProxy webRvmProxy = webEnvObj.CreateWebRvmProxy())
            {
                // Clears the password on the bound object before forwarding, so the proxy check
                // runs without it and the caller's DomainInfo is changed in place.
                domainInfo.Password = string.Empty;
                return (ValidationResult)webRvmProxy.ValidateDomainInfoForEntitlement(domainInfo);
            }
        }

        /// <summary>
        /// Uses the same positional forwarding as Post, adding EntitlementId in front and
        /// RemovedAppLayers after the added layers.
        /// </summary>
        public RvmEntitlementInfo Put(UpdateEntitlementRequest updateEntitlementRequest)
        {
            logger.DebugFormat("update entitlement: {0}", updateEntitlementRequest.ToString());

            RvmEntitlementInfo entitlementInfo = service.AdminUpdateEntitlement(updateEntitlementRequest.EntitlementId,
                                                                            updateEntitlementRequest.AdEntities,
                                                                            updateEntitlementRequest.SourceVmId,
                                                                            updateEntitlementRequest.RestrictionId,
                                                                            updateEntitlementRequest.CvdPolicyIdentifier,
                                                                            updateEntitlementRequest.BaseLayer,
                                                                            updateEntitlementRequest.AddedAppLayers,
                                                                            updateEntitlementRequest.RemovedAppLayers,
                                                                            updateEntitlementRequest.DomainInfo,
                                                                            updateEntitlementRequest.Name,
                                                                            updateEntitlementRequest.Url,
                                                                            updateEntitlementRequest.PolicyNames,
                                                                            updateEntitlementRequest.CertTemplate,
                                                                            updateEntitlementRequest.RootCaCerts,
                                                                            updateEntitlementRequest.Reuse,
                                                                            updateEntitlementRequest.MacAddressRangeStart,
                                                                            updateEntitlementRequest.MacAddressRangeEnd);

            return entitlementInfo;
        }
        
        [HttpGet]
        public IQueryPage<ActiveDirectoryEntity> SearchMembers(string query, int limit, int page)
        {
            // query, limit and page come from the query string and are passed on unchanged; the
            // paging rules belong to the service.
            return service.SearchMembers(query, limit, page);
        }


        /// <summary>
        /// Fetches the listed entitlements in one proxy call instead of through the service. It
        /// asks for a single page of up to short.MaxValue (32767) rows, filtered so the entitlement
        /// GUID is in Ids.
        /// </summary>
        public IList<RvmEntitlementInfo> FetchEntitlements(GuidIdsRequest request)
        {
            var pageProperties = new PageProperties
            {
                PageSize = short.MaxValue,
                PageIndex = 1,
                Filter = FilterExpressions.And(new[]{new FilterDescription
                {
                    Field = (int) ElementProperties.RVM_ENTITLEMENT_GUID,
                    Operator = QueryFilterOperator.In,
                    Value = request.Ids.Cast<object>().ToArray()
                }})
            };
            logger.TraceFormat("Calling NextEntitlements GetEntitlement:{0}", pageProperties);
            // Only Elements of the first page are returned, so if more than 32767 entitlements
            // matched, the rest would not be in the list.
            using (IWebRvmProxy webRvmProxy = webEnvObj.CreateWebRvmProxy())
            {
                return webRvmProxy.NextEntitlements(pageProperties).Elements;
            }
        }

        

    }
}
