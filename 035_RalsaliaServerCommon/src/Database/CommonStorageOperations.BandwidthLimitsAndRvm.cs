/*
 * Provides NHibernate data access for alarms, subnet bandwidth limits and allocations, Rvm
 * instances, restrictions, source VMs and entitlements, certificates, USB restrictions and audit
 * events. Every public method works inside the ISession the caller passes in, and none of them
 * opens or commits a transaction. Many updates only change properties on entities loaded through
 * that session, so they reach the database when the caller's session flushes.
 * UpdateSubnetBandwidthLimits is the exception: it flushes by itself before it runs a named bulk
 * statement. Helpers such as AddRvmSourceVmImage and GetContainerWithVmId resolve related rows
 * before the parent entity is saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;

using Container = Ralsalia.Common.SerializedObjects.Container;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// <para>
    /// The class <see cref="CommonStorageOperations"/> defines an implementation of <see cref="BaseStorageOperations"/>
    /// and <see cref="ICommonStorageOperations"/>.
    /// </para>
    /// </summary>
    public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
    {
        /// <summary>
        /// Reloads the alarms through the session by id and sets close fields on those loaded
        /// entities, not on the objects passed in. Ids that GetAlarms does not return get no
        /// change.
        /// </summary>
        public void CloseAlarms(ISession session, List<Alarm> alarms)
        {
            // Taken once, before the loop, so every alarm closed by one call carries the same
            // CloseTime.
            DateTime closeTime = DateTime.UtcNow;
            // If the list holds the same AlarmId twice, the later alarm wins, and its CloseReason
            // is the one applied.
            Dictionary<AlarmId, Alarm> alarmsById = CreateAlarmsById(alarms);
            IList<Alarm> closedAlarms = GetAlarms(session, alarmsById.Keys);
            foreach (Alarm alarm in closedAlarms)
            {
                alarm.CloseTime = closeTime;
                alarm.CloseReason = alarmsById[alarm.AlarmId].CloseReason;
            }
        }

        /// <summary>
        /// The indexer assignment overwrites earlier entries with the same key instead of throwing,
        /// so duplicates collapse to the last one.
        /// </summary>
        private Dictionary<AlarmId, Alarm> CreateAlarmsById(IEnumerable<Alarm> alarms)
        {
            Dictionary<AlarmId, Alarm> result = new Dictionary<AlarmId, Alarm>();
            foreach (Alarm alarm in alarms)
            {
                result[alarm.AlarmId] = alarm;
            }

            return result;
        }

        /// <summary>
        /// Finds the alarm for this pvd whose closeTime is null. A null pvdId returns null without
        /// a query. UniqueResult returns null when no row matches and throws when more than one row
        /// matches.
        /// </summary>
        public Alarm GetCvdAlarm(ISession session, PvdId pvdId)
        {
            if (pvdId == null)
            {
                return null;
            }

            Alarm alarm =
                session.CreateCriteria(typeof(Alarm))
                       .Add(Restrictions.Eq("pvdId", pvdId.Id))
                       .Add(Restrictions.IsNull("closeTime"))
                       .UniqueResult<Alarm>();
            return alarm;
        }

        public IList<SubnetBandwidthLimit> GetBandwidthLimits(ISession session)
        {
            var limits = session.CreateCriteria<SubnetBandwidthLimit>().List<SubnetBandwidthLimit>();
            return limits;
        }

        /// <summary>
        /// Reconciles stored limits with the new set, matching limits by hash code. For example,
        /// take new [A(10/20), A'(30/40) with the same hash, B with no site or mask] and stored [A0
        /// matching A, C]. A' survives consolidation, is skipped on add, and updates A0 to 30/40. B
        /// is never saved and C is deleted.
        /// </summary>
        public void UpdateSubnetBandwidthLimits(ISession session, IList<SubnetBandwidthLimit> newLimits)
        {
            IList<SubnetBandwidthLimit> existingLimits = GetBandwidthLimits(session);

            IDictionary<int, SubnetBandwidthLimit> consolidatedNewLimits = new Dictionary<int, SubnetBandwidthLimit>();
            ConsolidateLimitsChoosingLastRule(newLimits, consolidatedNewLimits);

            AddNewLimits(session, consolidatedNewLimits, existingLimits);
            UpdateOrDeleteExistingLimits(session, existingLimits, consolidatedNewLimits);

            // The named query runs as a direct statement that bypasses the session cache, so
            // pending saves, updates and deletes must reach the database first.
            session.Flush();
            session.GetNamedQuery("RemoveOrphanedAllocations").ExecuteUpdate();
        }

        /// <summary>
        /// Saves a consolidated limit only when no stored limit has its hash code and it names a
        /// site or a v4 subnet mask.
        /// </summary>
        private static void AddNewLimits(ISession session, IDictionary<int, SubnetBandwidthLimit> newLimits, IList<SubnetBandwidthLimit> existingLimits)
        {
            foreach (var newLimit in newLimits.Values)
            {
                if (LimitExists(existingLimits, newLimit) || !LimitContainsSiteOrSubnet(newLimit))
                {
                    continue;
                }

                session.Save(newLimit);
            }
        }

        /// <summary>
        /// Keeps a stored limit only if it names a site or subnet and its hash code is a key in the
        /// consolidated set. Every other stored limit is deleted, including matched ones that lack
        /// both site and mask.
        /// </summary>
        private static void UpdateOrDeleteExistingLimits(ISession session, IList<SubnetBandwidthLimit> existingLimits, IDictionary<int, SubnetBandwidthLimit> newLimits)
        {
            int existingLimitHash;
            foreach (var existingLimit in existingLimits)
            {
                existingLimitHash = existingLimit.GetHashCode();
                if (LimitContainsSiteOrSubnet(existingLimit) && newLimits.ContainsKey(existingLimitHash))
                {
                    UpdateExistingLimit(newLimits, existingLimit, existingLimitHash);
                    continue;
                }

                session.Delete(existingLimit);
            }
        }

        /// <summary>
        /// Copies only the two limit values. The rest of the stored row stays as it is, because the
        /// hash match already treats both objects as the same rule.
        /// </summary>
        private static void UpdateExistingLimit(IDictionary<int, SubnetBandwidthLimit> newLimits, SubnetBandwidthLimit existingLimit, int existingLimitHash)
        {
            existingLimit.DownloadLimit = newLimits[existingLimitHash].DownloadLimit;
            existingLimit.UploadLimit = newLimits[existingLimitHash].UploadLimit;
        }

        /// <summary>
        /// True when a v4 mask is set or Site is neither null nor empty.
        /// </summary>
        private static bool LimitContainsSiteOrSubnet(SubnetBandwidthLimit limit)
        {
            return limit.SubnetMaskV4 != null || !String.IsNullOrEmpty(limit.Site);
        }

        /// <summary>
        /// Compares hash codes only, so two limits count as equal whenever their GetHashCode values
        /// agree.
        /// </summary>
        private static bool LimitExists(IEnumerable<SubnetBandwidthLimit> existingLimits, SubnetBandwidthLimit limit)
        {
            bool exists = false;
            foreach (var existingLimit in existingLimits)
            {
                if (limit.GetHashCode() == existingLimit.GetHashCode())
                {
                    exists = true;
                }
            }
            return exists;
        }

        /// <summary>
        /// Keyed by hash code, so a later limit with the same hash replaces an earlier one: the
        /// last rule in the input wins.
        /// </summary>
        private static void ConsolidateLimitsChoosingLastRule(IEnumerable<SubnetBandwidthLimit> newLimits, IDictionary<int, SubnetBandwidthLimit> consolidatedNewLimits)
        {
            foreach (var newLimit in newLimits)
            {
                consolidatedNewLimits[newLimit.GetHashCode()] = newLimit;
            }
        }

        /// <summary>
        /// Executes the named update "CreateMissingAllocations" for this server before reading, so
        /// the returned list includes whatever rows that statement writes. The read then filters on
        /// ServerId alone.
        /// </summary>
        public IList<SubnetBandwidthAllocation> GetBandwidthAllocations(ISession session, int serverId)
        {
            IQuery query = session.GetNamedQuery("CreateMissingAllocations")
                .SetParameter("incoming", 0)
                .SetParameter("outgoing", 1)
                .SetParameter("serverId", serverId);
            query.ExecuteUpdate();

            var allocations = session.CreateCriteria<SubnetBandwidthAllocation>()
                                     .Add(Restrictions.Eq("ServerId", serverId)).List<SubnetBandwidthAllocation>();
            return allocations;
        }

        /// <summary>
        /// Reads allocations for every server and does not run the named update first.
        /// </summary>
        public IList<SubnetBandwidthAllocation> GetAllBandwidthAllocations(ISession session)
        {
            var query = session.CreateCriteria<SubnetBandwidthAllocation>();
            var allocations = query.List<SubnetBandwidthAllocation>();
            return allocations;
        }

        /// <summary>
        /// session.Get returns null when no row has this id. alarmId itself must not be null.
        /// </summary>
        public Alarm GetAlarm(ISession session, AlarmId alarmId)
        {
            return session.Get<Alarm>(alarmId.Id);
        }

        /// <summary>
        /// Copies the container's username into LastUser. When the pvd has no container, LastUser
        /// keeps its old value. The pvd row must exist, because the result of Get is used directly.
        /// </summary>
        public void UpdateCvdUser(ISession session, PvdId cvdId)
        {
            Pvd cvd = session.Get<Pvd>(cvdId.Id);

            if (cvd.Container != null)
            {
                cvd.LastUser = cvd.Container.Username;
            }
        }

        /// <summary>
        /// An unknown subTransactionId does nothing. Otherwise both totals are overwritten with the
        /// given values.
        /// </summary>
        public void UpdateSubTransactionInfo(ISession session, long subTransactionId, long totalFileCount,
            long totalByteCount)
        {
            SubTransaction subTransaction = session.Get<SubTransaction>(subTransactionId);

            if (subTransaction != null)
            {
                subTransaction.TotalDataSize = totalByteCount;
                subTransaction.TotalFileCount = totalFileCount;

                session.Save(subTransaction);
            }
        }

        /// <summary>
        /// Stamps LastSync and derives the expiry from CacheLifetime taken as days. A lifetime of 7
        /// gives an expiry seven days after now, and a lifetime of 0 gives an expiry of now. A null
        /// instance returns null and saves nothing.
        /// </summary>
        public RvmInstance AddRvmInstance(ISession session, RvmInstance instance)
        {
            if (instance == null)
            {
                return null;
            }

            instance.LastSync = DateTime.UtcNow;
            instance.CacheExpirationDate = DateTime.UtcNow.AddDays(instance.CacheLifetime);
            session.Save(instance);
            return instance;
        }

        /// <summary>
        /// Always replaces any caller-set Guid with a fresh one and resets Version to 1 before
        /// saving.
        /// </summary>
        public RvmRestriction AddRvmRestriction(ISession session, RvmRestriction restriction)
        {
            if (restriction == null)
            {
                return null;
            }

            restriction.Guid = Guid.NewGuid();
            restriction.Version = 1;
            restriction.RestrictionSettings = restriction.RestrictionSettings;
            session.Save(restriction);
            return restriction;
        }

        /// <summary>
        /// Keeps the caller's Guid unless it is Guid.Empty. The image is swapped for an identical
        /// stored image when one exists.
        /// </summary>
        public RvmSourceVm AddRvmSourceVm(ISession session, RvmSourceVm sourceVm)
        {
            if (sourceVm == null)
            {
                return null;
            }

            sourceVm.Guid = !sourceVm.Guid.Equals(Guid.Empty) ? sourceVm.Guid : Guid.NewGuid();
            sourceVm.Image = AddRvmSourceVmImage(session, sourceVm.Image);
            // Links the VM to the first container whose vmId equals the source VM Guid. Without
            // such a container, DeviceId is cleared.
            var container = GetContainerWithVmId(session, sourceVm.Guid);
            if (container != null)
            {
                sourceVm.DeviceId = container.ContainerId.Id;
            }
            else
            {
                sourceVm.DeviceId = null;
            }

            session.Save(sourceVm);
            return sourceVm;
        }

        /// <summary>
        /// Returns the first match in list order, or null when none matches.
        /// </summary>
        private Container GetContainerWithVmId(ISession session, Guid vmId)
        {
            var queryContainer = session.CreateCriteria(typeof(Container)).Add(Restrictions.Eq("vmId", vmId));
            return queryContainer.List<Container>().FirstOrDefault();
        }

        /// <summary>
        /// Deduplicates images by exact match on encoding, type and data. When a match exists, the
        /// stored row is returned and the caller's object is not saved, so identical images are
        /// shared between source VMs.
        /// </summary>
        private RvmSourceVmImage AddRvmSourceVmImage(ISession session, RvmSourceVmImage image)
        {
            if (image == null)
            {
                return null;
            }

            var queryImage = session.CreateCriteria<RvmSourceVmImage>()
                .Add(Restrictions.Eq("binaryEncoding", image.BinaryEncoding))
                .Add(Restrictions.Eq("imageType", image.ImageType))
                .Add(Restrictions.Eq("imageData", image.ImageData));
            var foundImage = queryImage.List<RvmSourceVmImage>().FirstOrDefault();
            if (foundImage == null)
            {
                session.Save(image);
                return image;
            }

            return foundImage;
        }

        /// <summary>
        /// Builds and saves a new entitlement with a fresh Guid. Null adEntities or appLayers lists
        /// simply add no members.
        /// </summary>
        public RvmEntitlement AddRvmEntitlement(ISession session, IList<ActiveDirectoryEntity> adEntities, RvmSourceVm sourceVm, RvmRestriction restriction, Policy policy, BaseImage baseLayer, IList<BaseImage> appLayers, DomainInfo domainInfo, string name, string url,
            string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            var result = new RvmEntitlement
            {
                Guid = Guid.NewGuid(),
                Restriction = restriction,
                SourceVm = sourceVm,
                BaseImage = baseLayer,
                UploadPolicy = policy,
                DomainInfo = domainInfo,
                Name = name,
                PolicyNames = policyNames,
                CertTemplate = certTemplate,
                RootCaCerts = rootCaCerts,
                Reuse = reuse,
                MacAddressRangeStart = macAddressRangeStart, 
                MacAddressRangeEnd = macAddressRangeEnd
            };

            
            if (adEntities != null)
            {
                foreach (var adEntity in adEntities)
                {
                    result.ADEntities.Add(adEntity);
                }
            }

            if (appLayers != null)
            {
                foreach (var appLayer in appLayers)
                {
                    result.AppLayers.Add(appLayer);
                }
            }

            // The fallback applies only when url is null, so an empty string is kept. When url is
            // null, sourceVm must not be null.
            result.Url = url ?? sourceVm.Url;

            session.Save(result);
            return result;
        }

        /// <summary>
        /// A null certificate returns null without saving.
        /// </summary>
        public Certificate AddCertificate(ISession session, Certificate certificate)
        {
            if (certificate == null)
            {
                return null;
            }

            session.Save(certificate);
            return certificate;
        }

        public IList<Certificate> GetCertificatesByThumbprints(ISession session, IList<string> thumbprints)
        {
            // A null or empty list returns an empty list and issues no query.
            if (thumbprints == null || !thumbprints.Any())
            {
                return new List<Certificate>();
            }

            var queryCertificate = session.CreateCriteria<Certificate>()
                .Add(Restrictions.InG("thumbprint", thumbprints.ToArray()));
            return queryCertificate.List<Certificate>();
        }

        public IList<Certificate> GetAllCertificates(ISession session)
        {
            var queryCertificate = session.CreateCriteria<Certificate>();
            return queryCertificate.List<Certificate>();
        }

        public IList<Certificate> GetCertificates(ISession session, IList<long> certificateIds)
        {
            var queryCertificate = session.CreateCriteria<Certificate>();
            AddMultipleOrEqualCriteria(queryCertificate, "id", certificateIds);
            return queryCertificate.List<Certificate>();
        }

        /// <summary>
        /// ORs one equality per value. For example, [3, 5] on "id" gives id = 3 OR id = 5.
        /// </summary>
        private void AddMultipleOrEqualCriteria(ICriteria criteria, string fieldName, IList<long> values)
        {
            var disjunction = Restrictions.Disjunction();
            foreach (long value in values)
            {
                disjunction.Add(Restrictions.Eq(fieldName, value));
            }
            criteria.Add(disjunction);
        }

        /// <summary>
        /// Loads the certificates first and deletes what was found, so ids with no matching row are
        /// ignored.
        /// </summary>
        public void DeleteCertificates(ISession session, IList<long> certificateIds)
        {
            IList<Certificate> certificates = GetCertificates(session, certificateIds);
            foreach (Certificate certificate in certificates)
            {
                session.Delete(certificate);
            }
        }

        /// <summary>
        /// Maps each group SID to the ids of entitlements assigned to that group. Only non-obsolete
        /// group entities count, and results can be limited to one source VM. For example, rows
        /// (10,"S1"), (11,"S1"), (10,"S2") give {"S1":[10,11], "S2":[10]}.
        /// </summary>
        public IDictionary<string, IList<long>> GetGroupsEntitlements(ISession session, long? sourceVmId)
        {
            var queryImage = session.CreateSQLQuery(
                @"SELECT E.ID as Entitlement_Id, AD.Sid as Group_Sid
                                                 FROM RvmEntitlement E, ActiveDirectoryEntity AD, RvmEntitlement_ADEntity EAD
                                                 WHERE E.ID            = EAD.Entitlement_id AND
                                                       EAD.ADEntity_id = AD.ID AND
                                                       AD.IsGroup      = 1 AND
                                                       AD.Obsolete     = 0" + (sourceVmId != null ? " AND E.sourceVmId = :vmId" : ""));
            // The :vmId placeholder is appended to the SQL only under this same condition, so the
            // parameter is bound exactly when the query text contains it.
            if (sourceVmId != null)
            {
                queryImage.SetInt64("vmId", sourceVmId.Value);
            }
            var entitlementsAndHashes = queryImage.List();

            Dictionary<string, IList<long>> groupsEntitlements = new Dictionary<string, IList<long>>();
            foreach (object[] entitlementAndHash in entitlementsAndHashes)
            {
                // The casts require the driver to return ID as a long and Sid as a string. Any
                // other type throws InvalidCastException.
                long entitlementId = (long)entitlementAndHash[0];
                string groupSid = (string)entitlementAndHash[1];
                IList<long> groupEntitlements;
                if (!groupsEntitlements.TryGetValue(groupSid, out groupEntitlements))
                {
                    groupEntitlements = new List<long>();
                    groupsEntitlements[groupSid] = groupEntitlements;
                }
                groupEntitlements.Add(entitlementId);
            }
            return groupsEntitlements;
        }

        public string GetRestrictionServerAddress(ISession session)
        {
            //will get the occurrences of the distinct serverURL(none-null)
            ICriteria queryImage = session.CreateCriteria<RvmInstance>();
            // The projected column is aliased to serverUrl so that AliasToBeanResultTransformer
            // can set ServerUrl on otherwise empty RvmInstance objects.
            queryImage.SetProjection(Projections.Distinct(Projections.ProjectionList()
                                                                     .Add(Projections.Alias(Projections.Property("serverUrl"), "serverUrl")))
                     );
            queryImage
                .Add(Restrictions.And(Restrictions.Not(Restrictions.Eq("serverUrl", String.Empty)), Restrictions.IsNotNull("serverUrl")));
            queryImage.SetResultTransformer(new AliasToBeanResultTransformer(typeof(RvmInstance)));

            IList<RvmInstance> fields = queryImage.List<RvmInstance>();
            RvmInstance instance = fields.FirstOrDefault();
            // Returns the first distinct non-empty URL, or null when no instance has one.
            return instance != null ? instance.ServerUrl : null;
        }

        /// <summary>
        /// Selects events for this cvd with the given operation whose time is at or after minTime.
        /// The lower bound is inclusive.
        /// </summary>
        public IList<AuditEvent> GetSpecificAuditEventsAfterDate(ISession session, PvdId pvdId, DateTime minTime, AuditOperationCode auditOperationCode)
        {
            var criteria = session.CreateCriteria(typeof(AuditEvent))
                .Add(Restrictions.Eq("cvdId", pvdId.Id))
                .Add(Restrictions.Eq("operation", auditOperationCode))
                .Add(Restrictions.Ge("time", minTime));
            return criteria.List<AuditEvent>();
        }




        /// <summary>
        /// Looks up by guid and returns the first match or null.
        /// </summary>
        public RvmRestriction GetRvmRestriction(ISession session, Guid restrictionId)
        {
            ICriteria queryVmRestriction = session.CreateCriteria<RvmRestriction>().Add(Restrictions.Eq("guid", restrictionId));
            RvmRestriction foundRvmRestriction = queryVmRestriction.List<RvmRestriction>().FirstOrDefault();
            return foundRvmRestriction;
        }

        /// <summary>
        /// T chooses which mapped restriction type is queried. Every row of that type whose fkId
        /// equals restrictionId is returned.
        /// </summary>
        public IList<T> GetUsbRestrictions<T>(ISession session, long restrictionId) 
            where T : RvmUsbRestriction
        {
            ICriteria query = session.CreateCriteria(typeof(T)).Add(Restrictions.Eq("fkId", restrictionId));
            return query.List<T>();
        }

        /// <summary>
        /// Inserts each item as a new row under restrictionId. Name is cleared whenever ClassId is
        /// set.
        /// </summary>
        public void AddUsbRestrictions<T>(ISession session, long restrictionId, IEnumerable<T> usbRestrictions) 
            where T : RvmUsbRestriction
        {
            if (usbRestrictions == null) {  return; }

            foreach (var usbRestriction in usbRestrictions)
            {
                if (usbRestriction.ClassId != null)
                    usbRestriction.Name = null;

                usbRestriction.FkId = restrictionId;
                session.Save(usbRestriction);
            }
        }

        /// <summary>
        /// Synchronises stored rows with the given set. Items with a nonzero Id are updated, stored
        /// rows whose Id is missing among them are deleted, and items with Id 0 are inserted. For
        /// example, stored ids 1, 2 and 3 with incoming 1, 3 and one 0 update 1 and 3, delete 2 and
        /// insert one row.
        /// </summary>
        public void UpdateUsbRestrictions<T>(ISession session, long restrictionId, IEnumerable<T> usbRestrictions) 
            where T : RvmUsbRestriction
        {
            if (usbRestrictions == null) { return; }

            var usbRestrictionsForUpdate = usbRestrictions.Where(x => x.Id != 0);
            foreach (var usbRestrictionForUpdate in usbRestrictionsForUpdate)
            {
                usbRestrictionForUpdate.FkId = restrictionId;
                if (usbRestrictionForUpdate.Allow == true)
                    usbRestrictionForUpdate.Name = null;

                session.Update(usbRestrictionForUpdate);
            }

            // The stored rows are fetched before any insert is saved, so the new rows never appear
            // in this list and cannot be deleted by the loop below.
            var currentUsbRestrictions = GetUsbRestrictions<T>(session, restrictionId);
            foreach (var currentUsbRestriction in currentUsbRestrictions)
            {
                if (!usbRestrictionsForUpdate.Any(x => x.Id == currentUsbRestriction.Id))
                    session.Delete(currentUsbRestriction);
            }

            var usbRestrictionsForCreate = usbRestrictions.Where(x => x.Id == 0);
            foreach (var usbRestrictionForCreate in usbRestrictionsForCreate)
            {
                usbRestrictionForCreate.FkId = restrictionId;
                if (usbRestrictionForCreate.Allow == true)
                    usbRestrictionForCreate.Name = null;

                session.Save(usbRestrictionForCreate); 
            }
        }

        /// <summary>
        /// Deletes every stored row of type T whose foreign key equals fkId.
        /// </summary>
        public void DeleteUsbRestrictions<T>(ISession session, long fkId) 
            where T : RvmUsbRestriction
        {
            var usbRestrictions = GetUsbRestrictions<T>(session, fkId);
            foreach (var usbRestriction in usbRestrictions)
            {
                session.Delete(usbRestriction);
            }
        }

        /// <summary>
        /// Eq on String.Empty matches only empty strings, not nulls. Each matched restriction is
        /// changed in the session and written when it flushes.
        /// </summary>
        public void UpdateRestrictionWithoutServerUrl(ISession session, string serverUrl)
        {
            ICriteria query = session
                .CreateCriteria<RvmRestriction>().Add(Restrictions.Eq("serverUrl", String.Empty));
            var restrictions = query.List<RvmRestriction>();
            foreach (var restriction in restrictions)
            {
                restriction.ServerUrl = serverUrl;
            }
        }





        public RvmSourceVm GetSourceVm(ISession session, Guid sourceVmId)
        {
            ICriteria queryVm =
                session.CreateCriteria<RvmSourceVm>().Add(Restrictions.Eq("guid", sourceVmId));
            RvmSourceVm sourceVm = queryVm.List<RvmSourceVm>().FirstOrDefault();
            return sourceVm;
        }

        /// <summary>
        /// A sourceVmId of -1 searches by name alone. Any other value excludes that id, so the
        /// query finds a different VM that already uses the name.
        /// </summary>
        public RvmSourceVm GetSourceVmByName(ISession session, string sourceVmName, long sourceVmId)
        {
            ICriteria queryVm =
                session.CreateCriteria<RvmSourceVm>().Add(Restrictions.Eq("name", sourceVmName));
            if (sourceVmId != -1L)
            {
                queryVm.Add(Restrictions.Not(Restrictions.Eq("id", sourceVmId)));
            }
            RvmSourceVm sourceVm = queryVm.List<RvmSourceVm>().FirstOrDefault();
            return sourceVm;
        }

        /// <summary>
        /// Finds an entitlement for the source VM that names this user as a non-group AD entity.
        /// The distinct-root transformer removes duplicate roots produced by the join, and the
        /// method returns the first one or null.
        /// </summary>
        public RvmEntitlement GetEntitlementForUser(ISession session, string username, Guid sourceVmId)
        {
            var queryAssignment = session.CreateCriteria(typeof(RvmEntitlement)).CreateAlias("sourceVm", "sourceVm")
                .CreateAlias("ADEntities", "ADEntities", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            queryAssignment.Add(Restrictions.Eq("sourceVm.guid", sourceVmId));
            queryAssignment.Add(Restrictions.And(Restrictions.Eq("ADEntities.username", username), Restrictions.Eq("ADEntities.isGroup", false)))
                .SetResultTransformer(new DistinctRootEntityResultTransformer());
            var entitlements = queryAssignment.List<RvmEntitlement>();
            if (entitlements.Count == 0)
            {
                return null;
            }

            return entitlements[0];
        }

        /// <summary>
        /// Works the same way as the username overload but matches the AD entity's id instead.
        /// </summary>
        public RvmEntitlement GetEntitlementForUser(ISession session, long userId, Guid sourceVmId)
        {
            var queryAssignment = session.CreateCriteria(typeof(RvmEntitlement)).CreateAlias("sourceVm", "sourceVm")
                .CreateAlias("ADEntities", "ADEntities", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            queryAssignment.Add(Restrictions.Eq("sourceVm.guid", sourceVmId));
            queryAssignment.Add(Restrictions.And(Restrictions.Eq("ADEntities.id", userId), Restrictions.Eq("ADEntities.isGroup", false)))
                .SetResultTransformer(new DistinctRootEntityResultTransformer());
            var entitlements = queryAssignment.List<RvmEntitlement>();
            if (entitlements.Count == 0)
            {
                return null;
            }

            return entitlements[0];
        }

        /// <summary>
        /// Merges a partial status from the client into the stored status and replaces it. Null
        /// counters take their stored values.
        /// </summary>
        public void ClientUpdateInstanceStatus(ISession session, Guid id, RvmInstanceStatus rvmInstanceStatus)
        {
            RvmInstance existingInstance = GetInstance(session, id);

            var existingStatus = existingInstance.Status;

            if (rvmInstanceStatus.BytesDownloaded == null)
            {
                rvmInstanceStatus.BytesDownloaded = existingStatus.BytesDownloaded;
            }
            if (rvmInstanceStatus.BytesTotal == null)
            {
                rvmInstanceStatus.BytesTotal = existingStatus.BytesTotal;
            }
            if (rvmInstanceStatus.Retries == null)
            {
                rvmInstanceStatus.Retries = existingStatus.Retries;
            }
            if (rvmInstanceStatus.SecondsElapsed == null)
            {
                rvmInstanceStatus.SecondsElapsed = existingStatus.SecondsElapsed;
            }

            // On a switch into Active from any other mode, the incoming byte counts are overridden
            // even when they are set. For example, stored total 1000 and downloaded 400 with
            // incoming Active and 900 give 1000 for both counts.
            if (rvmInstanceStatus.Mode == Ralsalia.Common.Web.RvmInstanceState.Active
                && existingStatus.Mode != Ralsalia.Common.Web.RvmInstanceState.Active)
            {
                rvmInstanceStatus.BytesDownloaded = existingStatus.BytesTotal;
                rvmInstanceStatus.BytesTotal = existingStatus.BytesTotal;
            }
            
            existingInstance.Status = rvmInstanceStatus;

            session.Update(existingInstance);
        }
    }
}
