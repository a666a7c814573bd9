/*
 * Carries entitlement work from the web layer to the RVM: listing and paging, per-user lookups,
 * admin create, update and duplicate, two single-user create variants, deletion and an AD member
 * search. Each method opens a web RVM proxy in a using block, makes one or two calls on it, and
 * disposes it on return, so no proxy outlives a call. The admin methods trim the name before
 * forwarding it, and grid-driven paging comes from BaseRvmService.GetPageProperties.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common.Proxy;
using Web.Common.WebEnv;
using Web.Management.Core.Search;
using Web.Management.Models.Rvm.Ver1_0.Exceptions;
using Web.Management.Core.Serializer.Rvm.Ver1_0;

namespace Web.Management.Services.Rvm.Ver1_0
{
  public class EntitlementsService : BaseRvmService
  {
    public EntitlementsService(IWebEnv webEnv)
      : base(webEnv)
    {
    }

    /// <summary>
    /// Gets all entitlements.
    /// </summary>
    public IEnumerable<RvmEntitlementInfo> GetAllEntitlements()
    {
      // With null grid parameters, NextEntitlements uses the shared one-page settings. This
      // therefore returns only the Elements of page 1, at most 32766 entitlements.
      return NextEntitlements(null).Elements;
    }

    /// <summary>
    /// Gets a page of entitlements.
    /// </summary>
    public IQueryPage<RvmEntitlementInfo> NextEntitlements(GridParams gridParams)
    {
      // A null gridParams picks EmptyPageProperties; otherwise the grid's page, limit, sort and
      // filter are mapped.
      var pageProperties = gridParams == null ? EmptyPageProperties : GetPageProperties(gridParams);
      logger.TraceFormat("Calling NextEntitlements PageProperties:{0}", pageProperties);
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        return proxy.NextEntitlements(pageProperties);
      }
    }

    /// <summary>
    /// Drills down to source VMs by a given username.
    /// </summary>
    public IEnumerable<RvmEntitlementInfo> GetSourceVMsForUser(
      string userName)
    {
      logger.TraceFormat("Calling GetSourceVMsForUser({0})", userName);
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        return proxy.GetSourceVMsForUser(userName);
      }
    }

    /// <summary>
    /// Gets an entitlement by given userName and sourceVmId.
    /// </summary>
    public RvmEntitlementInfo GetEntitlementForUser(string userName, Guid sourceVmId)
    {
      logger.DebugFormat("Calling GetEntitlementForUser({0},{1})", userName, sourceVmId);
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        return proxy.GetEntitlementForUser(userName, sourceVmId);
      }
    }

    /// <summary>
    /// Updates an entitlement.
    /// </summary>
    public RvmEntitlementInfo
      AdminUpdateEntitlement(Guid entitlementId,
      IList<ActiveDirectoryEntity> adEntities,
      Guid? sourceVmId,
      Guid? restrictionId,
      PolicyIdentifier policyIdentifier,
      ImageIdentifier baseLayer,
      IList<ImageIdentifier> addedLayers,
      IList<ImageIdentifier> removedLayers,
      DomainInfo domainInfo,
      string name,
      string url,
      string policyNames,
      string certTemplate,
      bool rootCaCerts,
      bool reuse,
      long macAddressRangeStart,
      long macAddressRangeEnd)
    {
      logger.DebugFormat("Admin UpdateEntitlement entitlement: {0}, ",
        entitlementId);
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        // Trim runs before the call, so " Sales " is sent as "Sales". A null name throws
        // NullReferenceException here, after the proxy is opened and before anything is sent.
        name = name.Trim();
        return proxy.UpdateEntitlement(entitlementId,
          adEntities,
          sourceVmId,
          restrictionId,
          policyIdentifier,
          baseLayer,
          addedLayers,
          removedLayers,
          domainInfo,
          name,
          url,
          policyNames,
          certTemplate,
          rootCaCerts,
          reuse,
          macAddressRangeStart,
          macAddressRangeEnd);
      }
    }

    /// <summary>
    /// Creates an entitlement.
    /// </summary>
    public void CreateEntitlement(string userId,
      Guid sourceVmId,
      Guid restrictionId,
      DomainInfo domainInfo,
      string name,
      string url,
      string policyNames,
      string certTemplate,
      bool rootCaCerts,
      bool reuse,
      long macAddressRangeStart,
      long macAddressRangeEnd)
    {
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        // The source VM is looked up first, so a missing VM raises SourceVmNotFoundException
        // before any entitlement is created.
        var sourceVmInfo = proxy.GetSourceVm(sourceVmId);

        if (null == sourceVmInfo)
        {
          throw new SourceVmNotFoundException(sourceVmId);
        }

        // The entitlement covers one non-group AD entity whose Name is userId. The three nulls
        // fill the policy identifier, base layer and added layers, and the entitlement the proxy
        // returns is dropped. The name is passed untrimmed.
        proxy.CreateEntitlement(new List<ActiveDirectoryEntity>
                                  {
                                    new ActiveDirectoryEntity
                                      {
                                        IsGroup = false,
                                        Name = userId
                                      }
                                  },
          sourceVmId,
          restrictionId,
          null,
          null,
          null,
          domainInfo,
          name,
          url,
          policyNames,
          certTemplate,
          rootCaCerts,
          reuse,
          macAddressRangeStart,
          macAddressRangeEnd
          );
      }
    }

    /// <summary>
    /// Deletes an Ad entitlement that has a specific ID.
    /// </summary>
		public void DeleteEntitlement(Guid id)
    {
      logger.DebugFormat("Deleting '{0}' entitlement", id);
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        // The single id is wrapped in an array, so the same bulk delete call serves both delete
        // methods.
        proxy.DeleteEntitlements(new[] {id});
      }
    }

    /// <summary>
    /// Deletes entitlements.
    /// </summary>
    public void DeleteEntitlements(IList<Guid> entitlementIds)
    {
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        proxy.DeleteEntitlements(entitlementIds);
      }
    }

    /// <summary>
    /// Creates an entitlement
    /// </summary>
    public void CreateEntitlement(string userId,
      Guid sourceVmId,
      string policy,
      string name,
      DomainInfo domainInfo,
      string url,
      string policyNames,
      string certTemplate,
      bool rootCaCerts,
      bool reuse,
      long macAddressRangeStart,
      long macAddressRangeEnd)
    {
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        // The policy string is parsed into a restriction and created on the server first, because
        // the entitlement below uses the Guid of the restriction that the server returns.
        var restriction = RvmConverters.GetPolicyDictionaryFromString(policy);
        restriction = proxy.CreateRestriction(restriction);
        // Unlike the other overload, the user goes into Username instead of Name, ID is set to -1,
        // and the source VM is not looked up first. The two overloads are told apart by their
        // third parameter, a Guid restriction id or a policy string, and name and domainInfo also
        // swap places.
        proxy.CreateEntitlement(new List<ActiveDirectoryEntity>
                                  {
                                    new ActiveDirectoryEntity
                                      {IsGroup = false, 
                                        Username = userId,
                                        ID = -1
                                      }
                                  },
          sourceVmId,
          restriction.Guid,
          null,
          null,
          null,
          domainInfo,
          name,
          url,
          policyNames,
          certTemplate,
          rootCaCerts,
          reuse,
          macAddressRangeStart,
          macAddressRangeEnd);
      }
    }

    /// <summary>
    /// Creates an entitlement.
    /// </summary>
    public RvmEntitlementInfo AdminCreateEntitlement(IList<ActiveDirectoryEntity> adEntities,
      Guid sourceVmId,
      Guid restrictionId,
      PolicyIdentifier policyIdentifier,
      ImageIdentifier baseLayer,
      IList<ImageIdentifier> addedLayers,
      DomainInfo domainInfo,
      string name,
      string url,
      string policyNames,
      string certTemplate,
      bool rootCaCerts,
      bool reuse,
      long macAddressRangeStart,
      long macAddressRangeEnd)
    {
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        // Trims the name as the update and duplicate methods do; a null name throws before the
        // proxy is called.
        name = name.Trim();
        return proxy.CreateEntitlement(adEntities,
          sourceVmId,
          restrictionId,
          policyIdentifier,
          baseLayer,
          addedLayers,
          domainInfo,
          name,
          url,
          policyNames,
          certTemplate,
          rootCaCerts,
          reuse,
          macAddressRangeStart,
          macAddressRangeEnd);
      }
    }

    /// <summary>
    /// Duplicates an entitlement.
    /// </summary>
    public RvmEntitlementInfo AdminDuplicateEntitlement(Guid entitlementId,
      IList<ActiveDirectoryEntity> adEntities,
      Guid? sourceVmId,
      Guid? restrictionId,
      PolicyIdentifier policyIdentifier,
      ImageIdentifier baseLayer,
      IList<ImageIdentifier> addedLayers,
      IList<ImageIdentifier> removedLayers,
      DomainInfo domainInfo,
      string name,
      string url,
      string policyNames,
      string certTemplate,
      bool rootCaCerts,
      bool reuse,
      long macAddressRangeStart,
      long macAddressRangeEnd)
    {
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        name = name.Trim();
        // Takes the same arguments as AdminUpdateEntitlement, including added and removed layers,
        // but forwards them to DuplicateEntitlement for the entitlement named by entitlementId.
        return proxy.DuplicateEntitlement(entitlementId,
          adEntities,
          sourceVmId,
          restrictionId,
          policyIdentifier,
          baseLayer,
          addedLayers,
          removedLayers,
          domainInfo,
          name,
          url,
          policyNames,
          certTemplate,
          rootCaCerts,
          reuse,
          macAddressRangeStart,
          macAddressRangeEnd);
      }
    }

    /// <summary>
    /// Searches AD entities in the RVM that match the prefix given.
    /// </summary>
    public IQueryPage<ActiveDirectoryEntity> SearchMembers(string prefix, int limit, int page)
    {
      using (var proxy = webEnvObj.CreateWebRvmProxy())
      {
        // The page starts as page 1 of 32766 entries, but limit and page replace both values below
        // before the query is sent.
        var pp = new PageProperties()
        {
          PageIndex = 1,
          PageSize = 32766
        };
        // An Or node over two Begins conditions matches an entity when either its name or its
        // username starts with prefix. For example, prefix "dev" would match a group named
        // "Developers" or a user whose username is "dev01".
        pp.Filter = NewFilterExpressionBuilder.BuildFilterExpression(new FilterData()
        {
          Field = NewFilterExpressionBuilder.Or,
          Children = new []{ 
              new FilterData() {
                Field = (int)ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_NAME, 
                Operator = (int)QueryFilterOperator.Codes.Begins, 
                Value = prefix
              }, 
              new FilterData() {
                Field = (int)ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_USERNAME,
                Operator = (int)QueryFilterOperator.Codes.Begins,
                Value = prefix
              },
            }
        });
        pp.PageSize = limit;
        // Assigns prefix to the first filter description of the built expression after the builder
        // has run.
        pp.Filter.FilterDescriptions[0].Value = prefix;
        pp.PageIndex = page;
        // Results are sorted by name ascending. With limit 20 and page 2, the caller gets the 21st
        // to 40th matches in name order, since pages count from 1 as in EmptyPageProperties.
        pp.SortDescription = new SortDescription(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_NAME, ElementsOrder.ASCENDING);
        return proxy.NextActiveDirectoryUsersAndGroups(pp);
      }
    }
  }
}
