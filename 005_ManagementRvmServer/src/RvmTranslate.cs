using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Management.RvmServer
{
    /// <summary>
    /// The RVM entities as the RVM API hands them to its clients: an instance or an entitlement
    /// with its layers and upload policy given as info objects.
    /// </summary>
    public static class RvmTranslate
    {
        public static RvmInstanceInfo ToRvmInstanceInfo(this RvmInstanceBase instance)
        {
            if (instance == null)
            {
                return null;
            }
            return new RvmInstanceInfo
                {
                    ID = instance.ID,
                    Guid = instance.Guid,
                    User = instance.User,
                    LastSync = instance.LastSync,
                    CacheExpirationDate = instance.CacheExpirationDate,
                    SourceVm = instance.SourceVm,
                    RevokingUser = instance.RevokingUser,
                    RevokingTime = instance.RevokingTime,
                    Obsolete = instance.Obsolete,
                    Domain = instance.Domain,
                    DomainAdmin = instance.DomainAdmin,
                    AdminPassword = instance.AdminPassword,
                    Pattern = instance.Pattern,
                    Ou = instance.Ou,
                    PolicyNames = instance.PolicyNames,
                    Reuse = instance.Reuse,
                    CertTemplate = instance.CertTemplate,
                    RootCaCerts = instance.RootCaCerts,
                    DjoinBlob = instance.DjoinBlob,
                    Restriction = instance.Restriction,
                    MachineName = instance.MachineName,
                    Status = instance.Status,
                    RestrictionSettings = instance.RestrictionSettings,
                    BaseImage = instance.BaseImage.ToBaseImageInfo(),
                    UploadPolicy = ToPolicyInfo(instance.UploadPolicy),
                    AppLayers = ToBaseImageInfos(instance.AppLayers)
                };
        }

        public static IList<RvmInstanceInfo> ToRvmInstanceInfoList(this IEnumerable<RvmInstanceBase> instances)
        {
            return instances.Select(ToRvmInstanceInfo).ToList();
        }

        public static QueryPage<RvmInstanceInfo> ToRvmInstanceInfoQueryPage(this QueryPage<RvmInstanceView> page)
        {
            return new QueryPage<RvmInstanceInfo>(page.Elements.ToRvmInstanceInfoList(), page.PageCount, page.PageIndex, page.TotalElements, page.NextPageAvailable);
        }

        public static RvmEntitlementInfo ToRvmEntitlementInfo(this RvmEntitlement entitlement)
        {
            if (entitlement == null)
            {
                return null;
            }
            return new RvmEntitlementInfo
                {
                    ID = entitlement.ID,
                    Guid = entitlement.Guid,
                    Name = entitlement.Name,
                    Restriction = entitlement.Restriction,
                    SourceVm = entitlement.SourceVm,
                    BaseImage = entitlement.BaseImage.ToBaseImageInfo(),
                    UploadPolicy = ToPolicyInfo(entitlement.UploadPolicy),
                    AppLayers = ToBaseImageInfos(entitlement.AppLayers),
                    ADEntities = entitlement.ADEntities == null ? null : entitlement.ADEntities.ToList(),
                    Domain = entitlement.Domain,
                    Ou = entitlement.OU,
                    DomainAdmin = entitlement.DomainAdmin,
                    AdminPassword = entitlement.AdminPassword,
                    Pattern = entitlement.Pattern,
                    Url = entitlement.Url,
                    PolicyNames = entitlement.PolicyNames,
                    Reuse = entitlement.Reuse,
                    CertTemplate = entitlement.CertTemplate,
                    RootCaCerts = entitlement.RootCaCerts,
                    MacAddressRangeStart = entitlement.MacAddressRangeStart,
                    MacAddressRangeEnd = entitlement.MacAddressRangeEnd
                };
        }

        public static IList<RvmEntitlementInfo> ToRvmEntitlementInfoList(this IEnumerable<RvmEntitlement> entitlements)
        {
            return entitlements.Select(ToRvmEntitlementInfo).ToList();
        }

        public static QueryPage<RvmEntitlementInfo> ToRvmEntitlementInfoQueryPage(this QueryPage<RvmEntitlement> page)
        {
            return new QueryPage<RvmEntitlementInfo>(page.Elements.ToRvmEntitlementInfoList(), page.PageCount, page.PageIndex, page.TotalElements, page.NextPageAvailable);
        }

        private static IList<BaseImageInfo> ToBaseImageInfos(IEnumerable<BaseImage> layers)
        {
            return layers == null ? null : layers.ToBiInfoList();
        }

        private static PolicyInfo ToPolicyInfo(Policy policy)
        {
            if (policy == null)
            {
                return null;
            }
            return new PolicyInfo
                {
                    ID = policy.ID,
                    PolicyIdentifier = policy.GetPolicyIdentifier(),
                    Name = policy.Name,
                    Path = policy.Path,
                    Description = policy.Description,
                    CreationDate = policy.CreationDate,
                    ImageManagementOnly = policy.NoUploads
                };
        }
    }
}
