/*
 * Handles listing, reading, creating, updating and deleting restrictions by delegating to the Rvm
 * web proxy, with one disposed proxy per call. Listing maps GridParams to PageProperties and falls
 * back to EmptyPageProperties for null. Create and update trim the name first, and a single delete
 * goes through the batch delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;
using Web.Management.Core.Search;
using Web.Management.Models.Rvm.Ver1_0.Exceptions;

namespace Web.Management.Services.Rvm.Ver1_0
{
    public class RestrictionsService : BaseRvmService
    {
        public RestrictionsService(Common.WebEnv.IWebEnv webEnv)
            : base(webEnv)
        {
            
        }

        public IEnumerable<RvmRestrictionWithEntitlementCount> GetAllRestrictions()
        {
            return GetRestrictions(null).Elements;
        }

        public QueryPage<RvmRestrictionWithEntitlementCount> GetRestrictions(GridParams gridParams)
        {
            PageProperties pageProperties = gridParams == null ? EmptyPageProperties : GetPageProperties(gridParams);
            logger.TraceFormat("Calling NextRestrictions with page properties: {0}",pageProperties);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.NextRestrictions(pageProperties);
        }

        public RvmRestriction GetRestriction(Guid id)
        {
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.GetRestriction(id);      
        }

        public RvmRestriction CreateRestriction(RvmRestriction restriction)
        {
            logger.DebugFormat("Creating Restriction:, {0}", restriction);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                // Name must be non-null; because of the trim, a name of " Gold " is stored as
                // "Gold".
                restriction.Name = restriction.Name.Trim();
                return proxy.CreateRestriction(restriction);
            }
        }

        public RvmRestriction UpdateRestriction(Guid guid, RvmRestriction restriction)
        {
            logger.DebugFormat("Updating Restriction GUID:'{0}', {1}",guid, restriction);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                // The id argument replaces any Guid carried in the body.
                restriction.Guid = guid;
                restriction.Name = restriction.Name.Trim();
                return proxy.UpdateRestriction(restriction);
            }
        }

        public void DeleteRestriction(Guid id)
        {
            DeleteRestrictions(new[] { id });
        }

        public void DeleteRestrictions( Guid[] guids)
        {
            // For one item the guid itself is logged, otherwise the count: three guids log 3, and
            // an empty array logs 0 without calling First.
            logger.DebugFormat("Deleting a restriction '{0}'", guids.Length == 1 ? guids.First().ToString() : guids.Length.ToString());
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                // The array is copied into a new List for the proxy call.
                proxy.DeleteRestrictions(new List<Guid>(guids));
            }
        }
    }
}
