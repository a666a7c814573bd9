/*
 * Stores and maintains entitlements, restrictions, source VMs, and Active Directory users, groups
 * and their memberships, all through an NHibernate session the caller passes in. Entitlements can
 * be edited in place, copied into a new record with a fresh Guid, or deleted after their
 * link-table rows are cleared with raw SQL. Directory entities are upserted by SID or Guid. When a
 * user or group is removed, it is either deleted or flagged obsolete, depending on whether
 * entitlements (and, for users, instances) still count it. Membership methods diff the stored
 * user–group relation rows against the requested set, saving the new pairs and deleting the
 * missing ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net.Repository.Hierarchy;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Database
{
    public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
    {
        /// <summary>
        /// Returns null when no entitlement has this Guid. Otherwise it overwrites the stored
        /// entitlement's fields and saves it. The app-layer set follows a cascade. Without a
        /// policy, the upload policy, base image and all layers are cleared. With a policy but no
        /// base layer, the base image and layers are cleared. With both, the existing layers are
        /// edited incrementally instead of being replaced.
        /// </summary>
        public RvmEntitlement UpdateEntitlement(ISession session, Guid entitlementId, IList<ActiveDirectoryEntity> adEntities,
                                                RvmSourceVm sourceVm, RvmRestriction restriction, Policy policy,
                                                BaseImage baseLayer, IList<BaseImage> addedAppLayers, IList<BaseImage> removedAppLayers, DomainInfo domainInfo,
                                                string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse,
                                                long macAddressRangeStart, long macAddressRangeEnd)
        {
            var entitlement = GetRvmEntitlement(session, entitlementId);
            if (entitlement == null)
            {
                return null;
            }

            entitlement.Restriction = restriction;
            entitlement.SourceVm = sourceVm;
            // A null policy also drops the base image and app layers, so an entitlement never
            // keeps layers without an upload policy.
            if (policy == null)
            {
                entitlement.UploadPolicy = null;
                entitlement.BaseImage = null;
                entitlement.AppLayers.Clear();
            }
            else
            {
                entitlement.UploadPolicy = policy;
                if (baseLayer == null)
                {
                    entitlement.BaseImage = null;
                    entitlement.AppLayers.Clear();
                }
                else
                {
                    entitlement.BaseImage = baseLayer;
                    // Removals run before additions. Stored {A, B} with removed {B} and added {C}
                    // gives {A, C}. A layer named in both lists ends up present: removed {A} and
                    // added {A} leaves A in the set.
                    if (removedAppLayers != null)
                    {
                        foreach (var layer in removedAppLayers)
                        {
                            entitlement.AppLayers.Remove(layer);
                        }
                    }

                    if (addedAppLayers != null)
                    {
                        foreach (var layer in addedAppLayers)
                        {
                            entitlement.AppLayers.Add(layer);       
                        }
                    }
                }
            }

            // Directory entities are replaced wholesale rather than diffed. The foreach needs a
            // non-null adEntities, and an empty list leaves the entitlement with no entities.
            entitlement.ADEntities.Clear();
            foreach (var entity in adEntities)
            {
                entitlement.ADEntities.Add(entity);    
            }

            entitlement.DomainInfo = domainInfo;
            entitlement.Name = name;
            entitlement.PolicyNames = policyNames;
            entitlement.CertTemplate = certTemplate;
            entitlement.RootCaCerts = rootCaCerts;
            entitlement.Reuse = reuse;
            entitlement.MacAddressRangeStart = macAddressRangeStart;
            entitlement.MacAddressRangeEnd = macAddressRangeEnd;
            // A null url falls back to the source VM's Url, so sourceVm must be non-null whenever
            // url is null.
            entitlement.Url = url ?? sourceVm.Url;

            session.Save(entitlement);
            return entitlement;
        }

        public void DeleteEntitlements(ISession session, IEnumerable<Guid> entitlementIds)
        {
            // This query is lazy. Each lookup runs while the loop below enumerates it, and ids that
            // match no entitlement are dropped rather than causing a failure.
            var entitlements =
                    from entitlementId in entitlementIds
                    select GetRvmEntitlement(session, entitlementId) into entitlement
                    where entitlement != null
                    select entitlement;
            foreach (var entitlement in entitlements)
            {
                // The rows in both link tables are removed by numeric ID before the entitlement
                // itself. This way, no link row still refers to the entitlement when
                // session.Delete removes it.
                session.CreateSQLQuery("DELETE FROM RvmEntitlement_BaseImage WHERE RvmEntitlement_id = :id").
                    SetInt64("id", entitlement.ID).ExecuteUpdate();
                session.CreateSQLQuery("DELETE FROM RvmEntitlement_ADEntity WHERE Entitlement_id = :id").
                    SetInt64("id", entitlement.ID).ExecuteUpdate();

                session.Delete(entitlement);
            }
        }

        public void DeleteRestrictions(ISession session, IEnumerable<Guid> restrictionIds)
        {
            var restrictions =
                    from restrictionId in restrictionIds
                    select GetRvmRestriction(session, restrictionId);
            foreach (var restriction in restrictions)
            {
                // The restriction's USB policy rows are removed first, keyed by the restriction's
                // numeric ID, and then the restriction itself is deleted.
                DeleteUsbRestrictions<RvmUsbPolicyRestriction>(session, restriction.ID);

                session.Delete(restriction);
            }
        }

        /// <summary>
        /// Builds and saves a new entitlement from the given values. Its app-layer set starts from
        /// the source entitlement's layers and then applies the removed and added lists. The source
        /// entitlement is only read and is left unchanged.
        /// </summary>
        public RvmEntitlement DuplicateEntitlement(ISession session, RvmEntitlement entitlement, IList<ActiveDirectoryEntity> adEntities, 
                                                   RvmSourceVm sourceVm, RvmRestriction restriction, Policy policy, BaseImage baseLayer, IList<BaseImage> addedAppLayers, IList<BaseImage> removedAppLayers,
                                                   DomainInfo domainInfo, string name, string url, string policyNames, 
                                                   string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            // The layers are copied into a new list, so the removals below never touch the source
            // entitlement's collection.
            var appLayers = new List<BaseImage>();
            if (entitlement.AppLayers != null)
            {
                appLayers.AddRange(entitlement.AppLayers);
            }
            else
            {
                appLayers = null;
            }

            if (appLayers == null)
            {
                // With no source layers, the result is just the added layers, or an empty list.
                // Added {C} gives {C}.
                appLayers = addedAppLayers != null ? new List<BaseImage>(addedAppLayers) : new List<BaseImage>();
            }
            else
            {
                // As in UpdateEntitlement, removals run before additions. Source {A, B}, removed
                // {A}, added {C} gives [B, C].
                if (removedAppLayers != null)
                {
                    foreach (var layer in removedAppLayers)
                    {
                        appLayers.Remove(layer);
                    }
                }

                if (addedAppLayers != null)
                {
                    // AddRange can leave duplicates in the list. Source {A} with added {A} gives
                    // [A, A], which the HashSet built below collapses to {A} by BaseImage
                    // equality.
                    appLayers.AddRange(addedAppLayers);
                }
            }
            
            // A new Guid keeps the copy distinct from its source. The entities and layers are
            // copied into new sets, so the caller's lists are not held by the new entitlement.
            var duplicateEntitlement = new RvmEntitlement
                                       {
                                           Guid = Guid.NewGuid(),
                                           Restriction = restriction,
                                           SourceVm = sourceVm,
                                           UploadPolicy = policy,
                                           BaseImage = baseLayer,
                                           ADEntities = new HashSet<ActiveDirectoryEntity>(adEntities.ToArray()),
                                           AppLayers = new HashSet<BaseImage>(appLayers),
                                           DomainInfo = domainInfo,
                                           Name = name,
                                           Url = url ?? sourceVm.Url,
                                           PolicyNames = policyNames,
                                           CertTemplate = certTemplate,
                                           RootCaCerts = rootCaCerts,
                                           Reuse = reuse,
                                           MacAddressRangeStart = macAddressRangeStart,
                                           MacAddressRangeEnd = macAddressRangeEnd
                                       };
            session.Save(duplicateEntitlement);
            return duplicateEntitlement;
        }

        /// <summary>
        /// Finds the stored VM by the incoming object's Guid and throws when none exists. It then
        /// copies the editable fields onto the stored instance and saves that instance, not the
        /// incoming object.
        /// </summary>
        public RvmSourceVm UpdateSourceVm(ISession session, RvmSourceVm sourceVm)
        {
            var oldSourceVm = GetSourceVm(session, sourceVm.Guid);
            if (oldSourceVm == null)
            {
                throw new Exception("exception exception");
            }

            oldSourceVm.Name = sourceVm.Name;
            oldSourceVm.Description = sourceVm.Description;
            // The image is stored as whatever AddRvmSourceVmImage returns for the incoming image,
            // rather than being assigned directly.
            oldSourceVm.Image = AddRvmSourceVmImage(session, sourceVm.Image);
            oldSourceVm.Url = sourceVm.Url;
            oldSourceVm.EULA = sourceVm.EULA;
            oldSourceVm.BiosId = sourceVm.BiosId;
            session.Save(oldSourceVm);

            return oldSourceVm;
        }

        public void DeleteSourceVm(ISession session, Guid sourceVmId)
        {
            var sourceVm = GetSourceVm(session, sourceVmId);
            session.Delete(sourceVm);
        }

        public IList<RvmInstance> GetSourceVmNotExpiredInstances(ISession session, Guid sourceVmId)
        {
            // The alias joins each instance to its source VM so the restriction can match that
            // VM's guid property. No other condition is added to the query.
            var crit = session.CreateCriteria<RvmInstance>()
                    .CreateAlias("sourceVm", "sourceVm")
                    .Add(Restrictions.Eq("sourceVm.guid", sourceVmId));
            return crit.List<RvmInstance>();
        }

        public IList<RvmEntitlement> GetSourceVmEntitlements(ISession session, Guid sourceVmId)
        {
            // This uses the same alias join as the instance query, here applied to entitlements.
            var crit = session.CreateCriteria<RvmEntitlement>()
                    .CreateAlias("sourceVm", "sourceVm")
                    .Add(Restrictions.Eq("sourceVm.guid", sourceVmId));
            return crit.List<RvmEntitlement>();
        }

        public long CountActiveDirectoryEntries(ISession session)
        {
            // The projection counts entity ids as an int, which is widened to long on return.
            // Users and groups are both counted.
            var count = session.CreateCriteria<ActiveDirectoryEntity>().
                    SetProjection(Projections.Count("id")).UniqueResult<int>();
            return count;
        }

        public void UpdateActiveDirectoryUsers(ISession session, IList<ActiveDirectoryEntity> users)
        {
            UpdateActiveDirectoryEntities(session, users, false);           
        }

        /// <summary>
        /// Upserts users or groups depending on isGroup. An entity whose SID is empty or null is
        /// matched by Guid; otherwise it is matched by SID. An unmatched entity is saved as given.
        /// A matched entity has only its Name and Obsolete copied over, and every other stored
        /// field keeps its value. The session is flushed once at the end.
        /// </summary>
        private void UpdateActiveDirectoryEntities(ISession session, IEnumerable<ActiveDirectoryEntity> entities, bool isGroup)
        {
            foreach (var entity in entities)
            {
                if (entity == null)
                {
                    return;
                }

                ActiveDirectoryEntity entry;
                // An entity with an empty SID looks up by Guid. One with a SID ignores its Guid
                // entirely, so two records with the same SID but different Guids match the same
                // row.
                entry = string.IsNullOrEmpty(entity.Sid)
                                ? GetActiveDirectoryEntity(session, entity.Guid, isGroup)
                                : GetActiveDirectoryEntity(session, entity.Sid, isGroup);
                if (entry == null)
                {
                    session.Save(entity);
                }
                else
                {
                    entry.Name = entity.Name;
                    entry.Obsolete = entity.Obsolete;
                    session.Save(entry);
                }
            }
            session.Flush();
        }

        public void UpdateActiveDirectoryGroups(ISession session, IList<ActiveDirectoryEntity> groups)
        {
            UpdateActiveDirectoryEntities(session, groups, true);
        }

        /// <summary>
        /// A group still counted by entitlements is only flagged obsolete, which keeps those
        /// references valid. A group with zero entitlements is deleted. The flush at the end writes
        /// every change for the batch together.
        /// </summary>
        public void DeleteActiveDirectoryGroups(ISession session, IList<ActiveDirectoryEntity> activeDirectoryGroups)
        {
            foreach (var entity in activeDirectoryGroups)
            {
                // Load fetches by the numeric ID of the entity that was passed in.
                var ad = session.Load<ActiveDirectoryEntity>(entity.ID);
                var entitlementsCount = CountActiveDirectoryEntitlements(session, ad);
                if (entitlementsCount > 0)
                {
                    ad.Obsolete = true;
                    session.Update(ad);
                }
                else
                {
                    session.Delete(ad);
                }
            }
            session.Flush();
        }

        /// <summary>
        /// A user is kept and flagged obsolete when either count is positive. For example, 0
        /// entitlements and 2 instances still mark the user obsolete. Only when both counts are 0
        /// is the user deleted.
        /// </summary>
        public void DeleteActiveDirectoryUsers(ISession session, IList<ActiveDirectoryEntity> activeDirectoryUsers)
        {
            foreach (var entity in activeDirectoryUsers)
            {
                var ad = session.Load<ActiveDirectoryEntity>(entity.ID);
                var entitlementsCount = CountActiveDirectoryEntitlements(session, entity);
                var instancesCount = CountActiveDirectoryInstances(session, entity);
                if (entitlementsCount > 0 || instancesCount > 0)
                {
                    ad.Obsolete = true;
                    session.Update(ad);
                }
                else
                {
                    session.Delete(ad);
                }
            }
            session.Flush();
        }

        public IList<ActiveDirectoryEntity> GetAllActiveDirectoryUsers(ISession session)
        {
            // No restriction is added, so every stored entity is returned, groups and users alike.
            var crit = session.CreateCriteria<ActiveDirectoryEntity>();
            return crit.List<ActiveDirectoryEntity>();
        }

        public IList<ActiveDirectoryEntity> GetAdMembersByDomainName(ISession session, string domainName, bool isGroup)
        {
            var crit = session.CreateCriteria<ActiveDirectoryEntity>();
            // Both conditions must hold, so the result is limited to one domain and to either
            // users or groups.
            crit.Add(Restrictions.And(Restrictions.Eq("domainName", domainName),
                                      Restrictions.Eq("isGroup", isGroup)));
            return crit.List<ActiveDirectoryEntity>();
        }

        public IList<ActiveDirectoryEntity> GetGroupsBySid(ISession session, IList<string> groupSids)
        {
            // A null or empty input returns a new empty list without running a query, so no IN
            // clause is built from an empty array.
            if (groupSids == null || !groupSids.Any())
            {
                return new List<ActiveDirectoryEntity>();
            }

            var crit = session.CreateCriteria<ActiveDirectoryEntity>();
            // The query matches on sid only, with no isGroup condition.
            crit.Add(Restrictions.InG("sid", groupSids.ToArray()));
            return crit.List<ActiveDirectoryEntity>();
        }

        public IList<ActiveDirectoryEntity> GetUsersBySid(ISession session, IList<string> userSids)
        {
            // A null or empty input returns a new empty list and skips the query, as in
            // GetGroupsBySid.
            if (userSids == null || !userSids.Any())
            {
                return new List<ActiveDirectoryEntity>();
            }

            var crit = session.CreateCriteria<ActiveDirectoryEntity>();
            // The query matches on sid only, with no isGroup condition.
            crit.Add(Restrictions.InG("sid", userSids.ToArray()));
            return crit.List<ActiveDirectoryEntity>();
        }

        /// <summary>
        /// Saves a new relation row for every user–group pair exactly as given, then flushes once
        /// after all pairs are saved.
        /// </summary>
        public void AddUserMembership(ISession session, IDictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>> userMembership)
        {
            foreach (var membership in userMembership)
            {
                foreach (var group in membership.Value)
                {
                    var relation = new ActiveDirectoryUserMembership { Group = group, User = membership.Key };
                    session.Save(relation);
                }
            }
            session.Flush();
        }

        /// <summary>
        /// Makes the group's stored relations match memberGuids. For example, stored members {u1,
        /// u2} with memberGuids {u2, u3} deletes u1's relation and adds one for u3. The user for u3
        /// is looked up among non-group entities by Guid. No flush happens here.
        /// </summary>
        public void UpdateGroupMembers(ISession session, ActiveDirectoryEntity group, IEnumerable<Guid> memberGuids)
        {
            var criteria = session.CreateCriteria<ActiveDirectoryUserMembership>();
            criteria.Add(Restrictions.Eq("group", group));
            IList<ActiveDirectoryUserMembership> groupRelations = criteria.List<ActiveDirectoryUserMembership>();
            // Contains enumerates memberGuids again for each stored relation, so the sequence must
            // be re-enumerable and give the same items each time.
            IList<ActiveDirectoryUserMembership> deleted = groupRelations.Where(relation => !memberGuids.Contains(relation.User.Guid)).ToList();
            IList<ActiveDirectoryUserMembership> added = (from memberGuid in memberGuids
                                                          where groupRelations.All(r => r.User.Guid != memberGuid)
                                                          select
                                                                  new ActiveDirectoryUserMembership
                                                                  {
                                                                      Group = @group,
                                                                      User = GetActiveDirectoryUser(session, memberGuid)
                                                                  }).ToList();
            // Additions are saved before deletions are issued. Each change is logged with the user
            // and group names.
            foreach (var relation in added)
            {
                logger.TraceFormat("Adding relationship between existing user '{0}' and group '{1}'", relation.User.Name, relation.Group.Name);
                session.Save(relation);
            }
            foreach (var relation in deleted)
            {
                logger.TraceFormat("Deleting relationship between existing user '{0}' and group '{1}'", relation.User.Name, relation.Group.Name);
                session.Delete(relation);
            }
        }

        /// <summary>
        /// Upserts each user and reconciles that user's groups. A null dictionary returns at once,
        /// and a null key is skipped. A new user is saved along with a relation for every listed
        /// group. An existing user gets its Name refreshed and its relations diffed. The session is
        /// flushed once, after all users.
        /// </summary>
        public void UpdateActiveDirectoryUsersAndMembership(ISession session, IDictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>> userMembership)
        {
            if (userMembership == null)
            {
                return;
            }
            foreach (var membership in userMembership)
            {
                if (membership.Key == null)
                {
                    continue;
                }

                // The lookup is by Guid among users only, whatever the entry's SID.
                ActiveDirectoryEntity oldEntry = GetActiveDirectoryUser(session, membership.Key.Guid);
                if (oldEntry == null)
                {
                    session.Save(membership.Key);
                    var newUser = membership.Key;
                    foreach (var group in membership.Value)
                    {
                        var groupRelation = new ActiveDirectoryUserMembership { Group = group, User = newUser };
                        session.Save(groupRelation);
                    }
                    // A new user has no stored relations yet, so the diff below is skipped.
                    continue;
                }

                oldEntry.Name = membership.Key.Name;
                session.Save(oldEntry);

                var criteria = session.CreateCriteria<ActiveDirectoryUserMembership>();
                criteria.Add(Restrictions.Eq("user", oldEntry));
                IList<ActiveDirectoryUserMembership> currentGroups = criteria.List<ActiveDirectoryUserMembership>();
                // The diff compares group objects by equality. Current {g1, g2} with requested
                // {g2, g3} deletes g1's relation and adds g3's.
                IList<ActiveDirectoryUserMembership> deleted = currentGroups.Where(g => !membership.Value.Contains(g.Group)).ToList();
                IList<ActiveDirectoryUserMembership> added = (from g in membership.Value
                                                              where !currentGroups.Select(s => s.Group).Contains(g) select
                                                                      new ActiveDirectoryUserMembership 
                                                                          { Group = g, User = oldEntry }).ToList();
                foreach (var groupRelation in added)
                {
                    session.Save(groupRelation);
                }

                foreach (var groupRelation in deleted)
                {
                    session.Delete(groupRelation);
                }
            }
            session.Flush();
        }

        public ActiveDirectoryEntity GetActiveDirectoryUserBySid(ISession session, string sid)
        {
            return GetActiveDirectoryEntity(session, sid, false);
        }

        public ActiveDirectoryEntity GetActiveDirectoryUser(ISession session, Guid guid)
        {
            return GetActiveDirectoryEntity(session, guid, false);
        }

        /// <summary>
        /// Returns the first entity with this SID and kind, or null when there is none.
        /// </summary>
        private static ActiveDirectoryEntity GetActiveDirectoryEntity(ISession session, string sid, bool isGroup)
        {
            var criteria = session.CreateCriteria<ActiveDirectoryEntity>().
                    Add(Restrictions.Eq("sid", sid)).Add(Restrictions.Eq("isGroup", isGroup));
            return criteria.List<ActiveDirectoryEntity>().FirstOrDefault();
        }

        /// <summary>
        /// Returns the first entity with this Guid and kind, or null when there is none.
        /// </summary>
        private static ActiveDirectoryEntity GetActiveDirectoryEntity(ISession session, Guid guid, bool isGroup)
        {
            var criteria = session.CreateCriteria<ActiveDirectoryEntity>().
                    Add(Restrictions.Eq("guid", guid)).Add(Restrictions.Eq("isGroup", isGroup));
            return criteria.List<ActiveDirectoryEntity>().FirstOrDefault();
        }

        public ActiveDirectoryEntity GetActiveDirectoryUserByUsername(ISession session, string username)
        {
            return GetActiveDirectoryEntityByUsername(session, username, false);
        }

        private static ActiveDirectoryEntity GetActiveDirectoryEntityByUsername(ISession session, string username, bool isGroup)
        {
            // Obsolete entries are excluded here, so a user flagged by DeleteActiveDirectoryUsers
            // is never found by username, although SID and Guid lookups still return it.
            var criteria = session.CreateCriteria<ActiveDirectoryEntity>().
                    Add(Restrictions.Eq("username", username)).
                    Add(Restrictions.Eq("isGroup", isGroup)).
                        Add(Restrictions.Eq("obsolete",false));
                          
            return criteria.List<ActiveDirectoryEntity>().FirstOrDefault();
        }

        /// <summary>
        /// Group lookup by SID, using the shared helper with isGroup set to true.
        /// </summary>
        public ActiveDirectoryEntity GetActiveDirectoryGroup(ISession session, string sid)
        {
            return GetActiveDirectoryEntity(session, sid, true);
        }

        /// <summary>
        /// Group lookup by Guid, using the shared helper with isGroup set to true.
        /// </summary>
        public ActiveDirectoryEntity GetActiveDirectoryGroup(ISession session, Guid guid)
        {
            return GetActiveDirectoryEntity(session, guid, true);
        }
    }
}
