/*
 * Exposes policy operations as POST endpoints, each forwarding to a new service proxy from
 * webEnvObj after light request shaping. That shaping covers grid paging, an added hidden filter,
 * merging several lookups into one full-info object, picking the upgrade mode by role, and
 * splitting assignment by target kind. Import parses an uploaded XML file into a DesktopPolicy and
 * returns it as JSON without storing it. The controller holds no state of its own; logger,
 * webEnvObj and the response helpers are inherited from BaseApiController.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Web.Mvc;
using System.Web; 
using Ralsalia.Management.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Web.Management.Models;
using Ralsalia.Common;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Text.RegularExpressions;
using Web.Management.Core.Search;

namespace Web.Management.Controllers
{
    public class PolicyController : BaseApiController
    {
        [HttpPost]
        public QueryPage<PolicyInfo> NextPolicies(GridParams gridParams)
        {
            // GetPageProperties turns the grid's paging, sorting and FilterData into the query the
            // service pages by, so any filter set on gridParams before this call takes part in the
            // query.
            PageProperties pageProperties = GetPageProperties(gridParams);
            logger.TraceFormat("Next Policies. Page properties: {0}", pageProperties );
            return webEnvObj.CreateProxy().NextPolicies(pageProperties);
        }

        /// <summary>
        /// Returns the same pages as NextPolicies, restricted to policies whose
        /// POLICY_IMAGE_MANAGEMENT_ONLY property equals "False", while still honouring any filter
        /// the client sent.
        /// </summary>
        [HttpPost]
        public QueryPage<PolicyInfo> NextPoliciesWithoutImageManagementOnly(GridParams gridParams)
        {
            FilterData hiddenFilter = gridParams.FilterData;
            FilterData newFilter = new FilterData { Field = (int)ElementProperties.POLICY_IMAGE_MANAGEMENT_ONLY,
                Operator = NewFilterExpressionBuilder.EqualTo,
                Value = Boolean.FalseString,
            };
            if (hiddenFilter == null)
            {
                hiddenFilter = newFilter;
            }
            else
            {
                // Wraps both conditions in an And node so a row must match the client's filter and
                // the hidden one; assigning newFilter alone would silently discard the client's
                // criteria.
                hiddenFilter = new FilterData
                {
                    Field = NewFilterExpressionBuilder.And,
                    Children = new[]
                        {
                            hiddenFilter,
                            newFilter,
                        }
                };
            }
            // Written back into gridParams because NextPolicies reads the filter only from there.
            gridParams.FilterData = hiddenFilter;
            
            return NextPolicies( gridParams );
        }

        [HttpPost]
        public IPolicyFullInfo FullPolicyInfo(PolicyIdentifier policyIdentifier)
        {
            // A null identifier yields an empty PolicyFullInfo instead of an exception; the other
            // endpoints here dereference their identifier without such a check.
            if (policyIdentifier == null)
                return new PolicyFullInfo();

            logger.TraceFormat("GetFullPolicyInfo. Policy ID: {0}", policyIdentifier.ID);
            // Four independent service calls, each on its own proxy; the factory policy does not
            // depend on the identifier and is the same for every policy.
            PolicyInfo policyInfo = PolicyInfo(policyIdentifier);
            DesktopPolicy policyContent = GetPolicyContent(policyIdentifier);
            DesktopPolicy pol = GetFactoryPolicyContent();
            ImageVersion latestVariation = GetLatestPolicyVersion(policyIdentifier);

            // Name, Description and PolicyIdentifier are taken from the service's PolicyInfo, not
            // from the request, so the returned identifier is whatever the service reports.
            IPolicyFullInfo fullInfo = new PolicyFullInfo
            {
                Name = policyInfo.Name,
                LatestVersion = latestVariation,
                Description = policyInfo.Description,
                PolicyIdentifier = policyInfo.PolicyIdentifier,
                DetailedInfo = policyContent,
                FactoryPolicy = pol
            };
      
            return fullInfo;
        }

        [HttpPost]
        public PolicyInfo PolicyInfo(PolicyIdentifier policyIdentifier)
        {
            logger.TraceFormat("GetPolicyInfo. Policy ID: {0}", policyIdentifier.ID);

            return webEnvObj.CreateProxy().GetPolicyInfo(policyIdentifier);
        }

        private DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier)
        {
            logger.TraceFormat("GetPolicyContent. Policy ID: {0}", policyIdentifier.ID);

            return webEnvObj.CreateProxy().GetPolicyContent(policyIdentifier);
        }

        private ImageVersion GetLatestPolicyVersion(PolicyIdentifier policyIdentifier)
        {
            logger.TraceFormat("GetLatestPolicyVersion. Policy ID: {0}", policyIdentifier.ID);

            return webEnvObj.CreateProxy().GetLatestPolicyVersion(policyIdentifier.ID);
        }

        public DesktopPolicy GetFactoryPolicyContent()
        {
            return webEnvObj.CreateProxy().GetFactoryPolicyContent();
        }

        [HttpPost]
        public void AddPolicy(PolicyAddRequest addRequest)
        {
            logger.TraceFormat("AddPolicy. Policy Name: {0}", addRequest.Name);
            
            // Only the four content sections go into the DesktopPolicy; name and description
            // travel as separate arguments to the service.
            DesktopPolicy policy = new DesktopPolicy
            {
                Configuration = addRequest.Configuration,
                UnprotectedArea = addRequest.UnprotectedArea,
                UserArea = addRequest.UserArea,
                Volumes = addRequest.Volumes
            };

            webEnvObj.CreateProxy().AddPolicy(addRequest.Name, addRequest.Description, policy);
        }

        [HttpPost]
        public PolicyIdentifier UpdatePolicy(PolicyUpdateRequest updateRequest)
        {
            logger.TraceFormat("UpdatePolicy. Policy Id: {0}", updateRequest.PolicyIdentifier.ID);

            // A full update replaces content and metadata; otherwise only name and description
            // change and the content fields of the request are ignored.
            if (updateRequest.IsFullUpdate)
            {
                DesktopPolicy policy = new DesktopPolicy
                {
                    Configuration = updateRequest.Configuration,
                    UnprotectedArea = updateRequest.UnprotectedArea,
                    UserArea = updateRequest.UserArea,
                    Volumes = updateRequest.Volumes
                };

                // Content is sent first and the metadata update then targets the identifier this
                // call returns rather than the requested one, so the two steps cannot be swapped.
                PolicyIdentifier policyId = webEnvObj.CreateProxy().UpdatePolicy(updateRequest.PolicyIdentifier, policy);
                webEnvObj.CreateProxy().UpdatePolicyInfo(policyId, updateRequest.Name, updateRequest.Description);
                
                return policyId;
            }
            else
            {
                webEnvObj.CreateProxy().UpdatePolicyInfo(updateRequest.PolicyIdentifier, updateRequest.Name, updateRequest.Description);
                // Metadata-only updates report the request's identifier unchanged.
                return updateRequest.PolicyIdentifier;
            }

        }

        [HttpPost]
        public void RemovePolicies(PolicyIdsRequest request)
        {
            logger.Trace("Delete. Policies");

            // The list is forwarded as received, with no empty or null check here.
            IList<PolicyIdentifier> policyIds = request.PolicyIds;
            webEnvObj.CreateProxy().RemovePolicies(policyIds);
        }

        [HttpPost]
        public void UpgradePolicy(PolicyIdentifier policyIdentifier)
        {
			logger.TraceFormat("Delete. Policy {0}, Version {1}", policyIdentifier.ID, policyIdentifier.Version.Major + "." + policyIdentifier.Version.Minor);
		    
            bool isLite;

            var userRole = webEnvObj.GetSessionData().UserCurrentRole;
            // Administrator and HelpdeskManager upgrade with isLite true; Auditor, WebHelpDesk and
            // any other role get false.
            switch (userRole)
            {
                case BuiltInRoles.Administrator:
                       isLite = true;
                       break;
                   case BuiltInRoles.Auditor:
                       isLite = false;
                       break;
                   case BuiltInRoles.HelpdeskManager:
                       isLite = true;
                       break;
                   case BuiltInRoles.WebHelpDesk:
                       isLite = false;
                       break;
                   default:
                       isLite = false;
                       break;
            }


            webEnvObj.CreateProxy().UpgradePolicy(policyIdentifier, isLite);
        }

        
        [HttpPost]
        public IList<PolicyInfo> PolicyVersions(PolicyIdentifier policyIdentifier)
        {
            return webEnvObj.CreateProxy().GetPolicyVersions(policyIdentifier.ID, policyIdentifier.Version);
        }

        [HttpPost]
        public void AssignPolicy(AssignPolicyRequest request)
        {
            logger.TraceFormat("Assign Policy");
            // The version is sent as "Major.Minor" text, e.g. Major 3 and Minor 1 give "3.1".
            String version = request.PolicyIdentifier.Version.Major + "." + request.PolicyIdentifier.Version.Minor;
            IList<PvdId> pvdIds = request.GetCvdsPvdIds();

            // Regular and reference CVDs go through separate service calls, and each call is made
            // only when its list is non-empty, so a request may trigger both, one or neither.
            if (pvdIds.Any())
            {
                webEnvObj.CreateProxy().AssignPolicy(pvdIds, request.PolicyIdentifier.ID, version);
            }

            IList<PvdId> referenceCvdsIds = request.GetReferenceCvdsPvdIds();
            if (referenceCvdsIds.Any())
            {
                webEnvObj.CreateProxy().AssignPolicyToReference(referenceCvdsIds, request.PolicyIdentifier.ID, version);
            }
        }

        /// <summary>
        /// Matches the characters / : * ? " &lt; &gt; | inside a name.
        /// </summary>
        public static readonly Regex PATH_ILLEGAL_CHARS = new Regex(@"[\/:*?""<>|]");
        /// <summary>
        /// Builds "name (Major.Minor)" with those characters replaced by "_"; e.g. "A/B+C d" at
        /// version 1.2 with encoding gives "A_B+C d (1.2)".
        /// </summary>
        private static string policyNameWithVersion(PolicyInfo policyInfo, bool shouldEncodeName)
        {
            var policyId = policyInfo.PolicyIdentifier;

            string sanitizedName = PATH_ILLEGAL_CHARS.Replace(policyInfo.Name, "_");

            var major = policyId.Version.Major;
            var minor = policyId.Version.Minor;

            if (shouldEncodeName)
            {
                // Splitting on '+' first keeps literal plus signs as separators, since UrlEncode
                // would otherwise turn them into "%2B".
                string[] bits = sanitizedName.Split('+');
                for (int i = 0 ; i < bits.Length ; ++i )
                {
                    bits[i] = HttpUtility.UrlEncode(bits[i]);
                    // UrlEncode writes spaces as '+', so this turns them back into spaces and
                    // leaves only other unsafe characters percent-encoded.
                    bits[i] = bits[i].Replace('+', ' ');
                }

                sanitizedName = string.Join("+", bits);
            }

            return sanitizedName + " " + "(" + major + "." + minor + ")";
        }

        [HttpPost]
        public Task<HttpResponseMessage> ImportPolicy()
        {
            logger.Trace("Import Policy");

            // Anything but a multipart/form-data body is rejected with 400 before any content is
            // read.
            if (!Request.Content.IsMimeMultipartContent("form-data"))
            {
                return Task.FromResult(Request.CreateErrorResponse(HttpStatusCode.BadRequest, "No File uploaded"));
            }

            // Buffers every part of the upload in memory, so the whole file is held at once.
            var streamProvider = new MultipartMemoryStreamProvider();

            Task<HttpResponseMessage> task = Request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith(tsk =>
            {

                // A failed or cancelled multipart read becomes a 500 carrying the read's
                // exception.
                if (tsk.IsFaulted || tsk.IsCanceled)
                {
                    return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, tsk.Exception);
                }

                foreach (var stream in streamProvider.Contents)
                {
                    // ContentDisposition.Name keeps the quotes as sent, so the comparison includes
                    // them; only the first part named filePath is used and all others are skipped.
                    if (stream.Headers.ContentDisposition.Name.Equals("\"filePath\""))
                    {
                        Stream dTask = stream.ReadAsStreamAsync().Result;
                        String xmlStr = null;

	                    	using(StreamReader reader =  new StreamReader(dTask))
	                    	{
	                        		xmlStr = reader.ReadToEnd();
	                    	}

                        // The parsed policy is returned as JSON under a text/plain content type;
                        // nothing is saved by this endpoint.
                        var response = new HttpResponseMessage
                        {
                            StatusCode = HttpStatusCode.OK,
                            Content = GetObjectContent(XmlUtils.XmlDeserializeFromString<DesktopPolicy>(xmlStr), DefaultJsonFormatter, new MediaTypeHeaderValue("text/plain"))
                        };
                        return response;
                    }
                }

                // Reached when no part is named filePath.
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "No File uploaded");
            });

            return task;
        }
    }
}
