/*
 * Persists changes to RvmInstance and RvmRestriction entities through an NHibernate session, and
 * none of the methods commits or flushes it. Covered operations are policy and restriction
 * updates, lockout, wipe, archive, reactivation, deletion, registration with MAC address
 * allocation, task cancellation and event queries. Most methods load an entity with GetInstance,
 * or load a batch through the admin API logic, change fields in memory and pass the result to
 * session.Update. MakePendingSync applies a shared rule: after a policy change an instance moves
 * to PendingSync unless it is Revoked or PendingLockout. Bulk setting changes use one native SQL
 * UPDATE, built and bound by two methods that must mirror each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using System.Collections;
using NHibernate.Util;
using NHibernate.Metadata;
using NHibernate.Type;
using NHibernate.Criterion;
using NHibernate;
using NHibernate.Transform;
using NHibernate.Cfg;

namespace Ralsalia.Server.Common.Database
{
    public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
    {
        /// <summary>
        /// Replaces an instance's restriction settings and status in one step, then applies the
        /// pending-sync rule to the status the caller supplied.
        /// </summary>
        public void UpdateInstance(ISession session, Guid instanceId,
            RvmRestrictionSettings settings, RvmInstanceStatus status)
        {
            RvmInstance rvmInstanceToUpdate = GetInstance(session, instanceId);
            rvmInstanceToUpdate.RestrictionSettings = settings;
            // The timestamp is set after the assignment, so it lands on the settings object just
            // assigned and not on the previous one.
            rvmInstanceToUpdate.RestrictionSettings.LastPolicyUpdateTime =
                DateTime.UtcNow;
            rvmInstanceToUpdate.Status = status;
            // The mode is read from the newly assigned status. For example, a caller passing
            // Preparing ends up stored as PendingSync, while Revoked or PendingLockout is kept as
            // given.
            RvmInstanceState state = rvmInstanceToUpdate.Status.Mode;
            bool fixedStatus = state == RvmInstanceState.Revoked ||
                state == RvmInstanceState.PendingLockout;
            MakePendingSync(rvmInstanceToUpdate, fixedStatus);
            session.Update(rvmInstanceToUpdate);
        }

        /// <summary>
        /// Forces the instance's mode to PendingSync unless fixedStatus is true. The status is
        /// read, changed and written back through the Status setter so that the entity itself
        /// carries the new mode.
        /// </summary>
        static private void MakePendingSync(RvmInstance rvmInstanceToUpdate,
            bool fixedStatus)
        {
            RvmInstanceStatus status = rvmInstanceToUpdate.Status;
            if (!fixedStatus)
            {
                status.Mode = RvmInstanceState.PendingSync;
            }
            rvmInstanceToUpdate.Status = status;
        }

        /// <summary>
        /// Points every listed instance at one restriction, loaded once before the loop, and
        /// applies the same pending-sync rule as UpdateInstance to each of them.
        /// </summary>
        public void ChangePolicy(ISession session, Guid policyGuid,
            IList<Guid> guids)
        {
            RvmRestriction restriction = GetRvmRestriction(session, policyGuid);
            guids.ForEach(guid =>
            {
                RvmInstance rvmInstanceToUpdate = GetInstance(session, guid);
                // Only the Restriction reference changes here; the instance's own
                // RestrictionSettings are left as they were.
                rvmInstanceToUpdate.Restriction = restriction;
                RvmInstanceState state = rvmInstanceToUpdate.Status.Mode;
                bool fixedStatus = state == RvmInstanceState.Revoked ||
                    state == RvmInstanceState.PendingLockout;
                MakePendingSync(rvmInstanceToUpdate, fixedStatus);
                session.Update(rvmInstanceToUpdate);
            });
        }

        /// <summary>
        /// Update the instances properties in the database, In the same sql command.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="settings">The settings.</param>
        public void UpdateMultipleInstances(ISession session,
            RvmRestrictionSettingsMultipleInstances settings)
        {
            // An empty string means no optional setting was supplied, so no statement is sent and
            // nothing is logged.
            string queryString = GetUpdateMultipleInstancesQuerystring(settings);
            if (string.IsNullOrEmpty(queryString))
            {
                return;
            }
            // Native SQL updates rows directly and does not touch instance objects already loaded
            // in the session; LastPolicyUpdateTime is not stamped on this path.
            ISQLQuery query = session.CreateSQLQuery(queryString);
            // Must run after the query text is built, because every named parameter bound here has
            // to appear in that text.
            SetUpdateMultipleInstancesParams(settings, query);

            // Unlike UpdateInstance, this sets mode to PendingSync for every listed guid
            // regardless of the mode each row currently has.
            int updatedRows = query.ExecuteUpdate();
            if (logger.isTraceEnabled)
            {
                logger.TraceFormat("UpdateMultipleInstances: Updated {0} instances", updatedRows);
            }
        }

        /// <summary>
        /// Binds one parameter for each clause emitted by GetUpdateMultipleInstancesQuerystring,
        /// under the same conditions. If a test here differs from the one there, the query ends up
        /// with a parameter that is unbound or not present in the text.
        /// </summary>
        private void SetUpdateMultipleInstancesParams(RvmRestrictionSettingsMultipleInstances settings,
            ISQLQuery sqlQuery)
        {
            // modeId is always bound because the builder always emits the mode clause.
            sqlQuery.SetInt32("modeId", (int)RvmInstanceState.PendingSync);
            if (settings.ExpirationDate != null)
            {
                sqlQuery.SetDateTime("expirationDate", (DateTime)settings.ExpirationDate);
            }
            if (settings.ActivationDate != null)
            {
                sqlQuery.SetDateTime("activationDate", (DateTime)settings.ActivationDate);
            }
            if (settings.AllowUsb != null)
            {
                sqlQuery.SetBoolean("allowUsb", (bool)settings.AllowUsb);
            }
            if (settings.AllowSharedFoldersSetting != null)
            {
                sqlQuery.SetBoolean("allowSharedFoldersSetting",
                    (bool)settings.AllowSharedFoldersSetting);
            }
            if (settings.AllowChangeMemoryAndCpuSettings != null)
            {
                sqlQuery.SetBoolean("allowChangeMemoryAndCpuSettings",
                    (bool)settings.AllowChangeMemoryAndCpuSettings);
            }
            if (settings.AllowFileCopyOperations != null)
            {
                sqlQuery.SetBoolean("allowFileCopyOperations",
                    (bool)settings.AllowFileCopyOperations);
            }
            if (settings.AllowOptimizeCpuAndMemory != null)
            {
                sqlQuery.SetBoolean("allowOptimizeCpuAndMemory",
                    (bool)settings.AllowOptimizeCpuAndMemory);
            }
            if (settings.RequirePasswordChange != null)
            {
                sqlQuery.SetBoolean("requirePasswordChange",
                    (bool)settings.RequirePasswordChange);
            }
            if (settings.PowerOnPasswordToAd != null)
            {
                sqlQuery.SetBoolean("powerOnPasswordToAd",
                    (bool)settings.PowerOnPasswordToAd);
            }
            if (settings.CacheLifetime != null)
            {
                sqlQuery.SetInt32("cacheLifetime", (int)settings.CacheLifetime);
            }
            // The string fields use IsNullOrEmpty, so an empty string counts as not supplied and
            // cannot be used to clear a column through this method.
            if (!String.IsNullOrEmpty(settings.ExpirationMessage))
            {
                sqlQuery.SetString("expirationMsg", settings.ExpirationMessage);
            }
            if (settings.ServerPolling != null)
            {
                sqlQuery.SetInt64("serverPolling", (long)settings.ServerPolling);
            }
            if (settings.ServerPollingUnits != null)
            {
                sqlQuery.SetInt16("serverPollingUnits", (short)settings.ServerPollingUnits);
            }
            if (!String.IsNullOrEmpty(settings.ServerUrl))
            {
                sqlQuery.SetString("serverUrl", settings.ServerUrl);
            }
            if (settings.ShowWarningMessage != null)
            {
                sqlQuery.SetBoolean("showWarningMsg", (bool)settings.ShowWarningMessage);
            }
            if (!String.IsNullOrEmpty(settings.WarningMessageText))
            {
                sqlQuery.SetString("warningMsgText", settings.WarningMessageText);
            }
            if (settings.WarningMessageTime != null)
            {
                sqlQuery.SetInt32("warningMsgTime", (int)settings.WarningMessageTime);
            }
            // The guid list is bound as a list parameter and expands into the IN clause.
            sqlQuery.SetParameterList("guids",
                settings.InstancesGuids.ToArray());
        }

        /// <summary>
        /// Builds an UPDATE statement with one "column = :param," fragment for each supplied
        /// setting, and returns an empty string when no optional setting is present.
        /// </summary>
        private string GetUpdateMultipleInstancesQuerystring(
            RvmRestrictionSettingsMultipleInstances settings)
        {
            string queriesString = String.Empty;
            // Tracks whether any optional clause was added; the mode clause alone does not count.
            bool haveChangeMadeInSettins = false;
            StringBuilder sb = new StringBuilder();
            // Every fragment, including this first one, ends with a comma. That guarantees there
            // is a trailing comma for the length cut further down to remove.
            sb.Append("UPDATE RvmInstance set mode = :modeId,");
            if (settings.ExpirationDate != null)
            {
                sb.Append(" expirationDate = :expirationDate,");
                haveChangeMadeInSettins = true;
            }
            if (settings.ActivationDate != null)
            {
                sb.Append(" activationDate = :activationDate,");
                haveChangeMadeInSettins = true;
            }
            if (settings.AllowUsb != null)
            {
                sb.Append(" allowUsb = :allowUsb,");
                haveChangeMadeInSettins = true;
            }
            if (settings.AllowSharedFoldersSetting != null)
            {
                sb.Append(" allowSharedFoldersSetting = :allowSharedFoldersSetting,");
                haveChangeMadeInSettins = true;
            }
            if (settings.AllowChangeMemoryAndCpuSettings != null)
            {
                sb.Append(" allowChangeMemoryAndCpuSettings =" +
                    " :allowChangeMemoryAndCpuSettings,");
                haveChangeMadeInSettins = true;
            }
            if (settings.AllowFileCopyOperations != null)
            {
                sb.Append(" allowFileCopyOperations = :allowFileCopyOperations,");
                haveChangeMadeInSettins = true;
            }
            if (settings.AllowOptimizeCpuAndMemory != null)
            {
                sb.Append(" allowOptimizeCpuAndMemory = :allowOptimizeCpuAndMemory,");
                haveChangeMadeInSettins = true;
            }
            if (settings.RequirePasswordChange != null)
            {
                sb.Append(" requirePasswordChange = :requirePasswordChange,");
                haveChangeMadeInSettins = true;
            }
            if (settings.PowerOnPasswordToAd != null)
            {
                sb.Append(" powerOnPasswordToAd = :powerOnPasswordToAd,");
                haveChangeMadeInSettins = true;
            }
            if (settings.CacheLifetime != null)
            {
                sb.Append(" cacheLifetime = :cacheLifetime,");
                haveChangeMadeInSettins = true;
            }
            if (!String.IsNullOrEmpty(settings.ExpirationMessage))
            {
                sb.Append(" expirationMsg = :expirationMsg,");
                haveChangeMadeInSettins = true;
            }
            if (settings.ServerPolling != null)
            {
                sb.Append(" serverPolling = :serverPolling,");
                haveChangeMadeInSettins = true;
            }
            if (settings.ServerPollingUnits != null)
            {
                sb.Append(" serverPollingUnits = :serverPollingUnits,");
                haveChangeMadeInSettins = true;
            }
            if (!String.IsNullOrEmpty(settings.ServerUrl))
            {
                sb.Append(" serverUrl = :serverUrl,");
                haveChangeMadeInSettins = true;
            }
            if (settings.ShowWarningMessage != null)
            {
                sb.Append(" showWarningMsg = :showWarningMsg,");
                haveChangeMadeInSettins = true;
            }
            if (!String.IsNullOrEmpty(settings.WarningMessageText))
            {
                sb.Append(" warningMsgText = :warningMsgText,");
                haveChangeMadeInSettins = true;
            }
            if (settings.WarningMessageTime != null)
            {
                sb.Append(" warningMsgTime = :warningMsgTime,");
                haveChangeMadeInSettins = true;
            }
            // Drops the final comma. For example, if only AllowUsb is set, the result is "UPDATE
            // RvmInstance set mode = :modeId, allowUsb = :allowUsb where guid in (:guids)".
            sb.Length -= 1;
            sb.Append(" where guid in (:guids)");
            if (haveChangeMadeInSettins)
            {
                queriesString = sb.ToString();
            }
            return queriesString;
        }

        /// <summary>
        /// Marks every row whose ExpirationDate is earlier than the database server's current UTC
        /// time as Expired, whatever mode it had, and returns the number of affected rows. Rows
        /// with a NULL ExpirationDate fail the comparison and are left unchanged.
        /// </summary>
        public int UpdateExpiredInstances(ISession session)
        {
            int updatedRowsCount = session.CreateSQLQuery(
                "UPDATE RvmInstance Set Mode = :modeId Where ExpirationDate < SYSUTCDATETIME()").SetInt32(
                    "modeId", (int)RvmInstanceState.Expired).ExecuteUpdate();
            return updatedRowsCount;
        }

        /// <summary>
        /// Stores the domain join blob on one instance and returns the loaded entity so the caller
        /// can use its updated state.
        /// </summary>
        public RvmInstance UpdateInstanceDomainJoinBlob(ISession session, Guid instanceId, String blob)
        {
            RvmInstance rvmInstanceToUpdate = GetInstance(session, instanceId);
            rvmInstanceToUpdate.DjoinBlob = blob;
            session.Update(rvmInstanceToUpdate);
            return rvmInstanceToUpdate;
        }

        /// <summary>
        /// Removes an instance and its USB instance restrictions; an unknown guid is ignored.
        /// </summary>
        public void DeleteInstance(ISession session, Guid instanceId)
        {
            RvmInstance rvmInstanceToUpdate = GetInstance(session, instanceId);
            if (rvmInstanceToUpdate != null)
            {
                session.Delete(rvmInstanceToUpdate);
                // The ID is read from the entity object already in hand, which remains usable
                // after the Delete call.
                DeleteUsbRestrictions<RvmUsbInstanceRestriction>(session, rvmInstanceToUpdate.ID);
            }
        }

        /// <summary>
        /// Marks a single instance obsolete through the shared archive logic.
        /// </summary>
        public RvmInstance ArchiveInstance(ISession session, Guid instanceId)
        {
            RvmInstance rvmInstance = GetInstance(session, instanceId);
            return InternalArchiveInstance(session, rvmInstance);
        }

        /// <summary>
        /// Loads the instances through the admin API logic by numeric ID and archives each one
        /// through this session.
        /// </summary>
        public IList<RvmInstance> ArchiveInstances(ISession session, IList<long> instancesIds)
        {
            IAdminApiLogic adminApiLogic = ManagementEnvironment.GetAdminApiLogic();
            IList<RvmInstance> instances = adminApiLogic.GetInstances(instancesIds);
            foreach (RvmInstance instance in instances)
            {
                InternalArchiveInstance(session, instance);
            }
            return instances;
        }

        /// <summary>
        /// Deletes each instance loaded through the admin API logic; for each one its USB
        /// restrictions are removed before the instance itself.
        /// </summary>
        public void DeleteInstances(ISession session, IList<long> instancesIds)
        {
            IAdminApiLogic adminApiLogic = ManagementEnvironment.GetAdminApiLogic();
            IList<RvmInstance> instances = adminApiLogic.GetInstances(instancesIds);
            foreach (RvmInstance instance in instances)
            {
                DeleteUsbRestrictions<RvmUsbInstanceRestriction>(session, instance.ID);
                session.Delete(instance);
            }
        }

        /// <summary>
        /// Soft-deletes by setting Obsolete. An instance that is already obsolete is returned
        /// unchanged and is not passed to Update.
        /// </summary>
        private RvmInstance InternalArchiveInstance(ISession session,
            RvmInstance rvmInstance)
        {
            if(rvmInstance.Obsolete)
            {
                return rvmInstance;
            }
            rvmInstance.Obsolete = true;
            session.Update(rvmInstance);
            return rvmInstance;
        }

        /// <summary>
        /// Locks out one instance and returns the updated entity.
        /// </summary>
        public RvmInstance LockoutInstance(ISession session, Guid instanceGuid,
            String user)
        {
            RvmInstance rvmInstanceToUpdate = GetInstance(session, instanceGuid);
            UpdateInstanceToLockout(user, rvmInstanceToUpdate);
            session.Update(rvmInstanceToUpdate);
            return rvmInstanceToUpdate;
        }

        /// <summary>
        /// Same lockout as LockoutInstance, applied to each instance that the admin API logic
        /// returns for the given IDs.
        /// </summary>
        public IList<RvmInstance> LockoutInstances(ISession session, IList<long> instancesGuids,
            String user)
        {
            IAdminApiLogic adminApiLogic = ManagementEnvironment.GetAdminApiLogic();
            IList<RvmInstance> instances = adminApiLogic.GetInstances(instancesGuids);
            foreach (RvmInstance instance in instances)
            {
                UpdateInstanceToLockout(user, instance);
                session.Update(instance);
            }
            return instances;
        }

        /// <summary>
        /// Flags each instance for wiping and records who requested it; unlike lockout, this sets
        /// Wiped and not Revoked.
        /// </summary>
        public IList<RvmInstance> WipeInstances(ISession session, IList<long> instancesGuids,
            String user)
        {
            IAdminApiLogic adminApiLogic = ManagementEnvironment.GetAdminApiLogic();
            IList<RvmInstance> instances = adminApiLogic.GetInstances(instancesGuids);
            foreach (RvmInstance instance in instances)
            {
                instance.RestrictionSettings.Wiped = true;
                instance.RevokingUser = user;
                // RevokingTime uses local time, while LastPolicyUpdateTime below uses UTC.
                instance.RevokingTime = DateTime.Now;
                // A new status object replaces the old one, so only Mode is set and the other
                // status fields start from their defaults.
                instance.Status = new RvmInstanceStatus
                {
                    Mode = RvmInstanceState.PendingWipe
                };
                instance.RestrictionSettings.LastPolicyUpdateTime =
                    DateTime.UtcNow;
                session.Update(instance);
            }
            return instances;
        }

        /// <summary>
        /// Shared lockout mutation used by LockoutInstance and LockoutInstances. It sets the
        /// Revoked flag, the revoking user and local time, a fresh PendingLockout status and a UTC
        /// policy timestamp. Callers perform the session update themselves.
        /// </summary>
        private static void UpdateInstanceToLockout(String user,
            RvmInstance rvmInstanceToUpdate)
        {
            rvmInstanceToUpdate.RestrictionSettings.Revoked = true;
            rvmInstanceToUpdate.RevokingUser = user;
            rvmInstanceToUpdate.RevokingTime = DateTime.Now;
            rvmInstanceToUpdate.Status = new RvmInstanceStatus
            {
                Mode = RvmInstanceState.PendingLockout
            };
            rvmInstanceToUpdate.RestrictionSettings.LastPolicyUpdateTime =
                DateTime.UtcNow;
        }

        /// <summary>
        /// Reactivates one instance and returns it; the session update happens inside
        /// UpdateInstanceToRevived.
        /// </summary>
        public RvmInstance ReactivateInstance(ISession session, Guid instanceGuid)
        {
            RvmInstance rvmInstanceToUpdate = GetInstance(session, instanceGuid);
            UpdateInstanceToRevived(session, rvmInstanceToUpdate);
            return rvmInstanceToUpdate;
        }

        /// <summary>
        /// Clears the revoked and obsolete markers and picks the next mode from the state before
        /// reactivation.
        /// </summary>
        static private void UpdateInstanceToRevived(ISession session,
            RvmInstance rvmInstanceToUpdate)
        {
            rvmInstanceToUpdate.RestrictionSettings.LastPolicyUpdateTime =
                DateTime.UtcNow;
            // Any instance that is not obsolete, and any obsolete instance in Revoked mode,
            // becomes PendingReactivate. An obsolete instance in another mode keeps that mode
            // here.
            if (!rvmInstanceToUpdate.Obsolete ||
                rvmInstanceToUpdate.Status.Mode == RvmInstanceState.Revoked)
            {
                rvmInstanceToUpdate.Status = new RvmInstanceStatus
                {
                    Mode = RvmInstanceState.PendingReactivate
                };
            }
            // Fires only for an obsolete instance in PendingLockout, because any other
            // PendingLockout instance was already switched to PendingReactivate above. Example:
            // obsolete and PendingLockout gives PendingSync; not obsolete and PendingLockout gives
            // PendingReactivate.
            if(rvmInstanceToUpdate.Status.Mode == RvmInstanceState.PendingLockout)
            {
                rvmInstanceToUpdate.Status = new RvmInstanceStatus
                {
                    Mode = RvmInstanceState.PendingSync
                };
            }
            rvmInstanceToUpdate.RestrictionSettings.Revoked = false;
            rvmInstanceToUpdate.Obsolete = false;
            // Reactivation restarts the activation date at local now, and the revoking fields are
            // cleared to null.
            rvmInstanceToUpdate.RestrictionSettings.ActivationDate = DateTime.Now;
            rvmInstanceToUpdate.RevokingTime = null;
            rvmInstanceToUpdate.RevokingUser = null;
            session.Update(rvmInstanceToUpdate);
        }

        /// <summary>
        /// Applies UpdateInstanceToRevived to each instance that the admin API logic returns for
        /// the given IDs.
        /// </summary>
        public IList<RvmInstance> ReactivateInstances(ISession session, IList<long> instancesGuids)
        {
            IAdminApiLogic adminApiLogic = ManagementEnvironment.GetAdminApiLogic();
            IList<RvmInstance> instances = adminApiLogic.GetInstances(instancesGuids);
            foreach (RvmInstance instance in instances)
            {
                UpdateInstanceToRevived(session, instance);
            }
            return instances;
        }

        /// <summary>
        /// Copies settings, name and description from the supplied restriction onto the stored one
        /// found by guid, then applies the pending-sync rule to every instance that uses it.
        /// </summary>
        public RvmRestriction UpdateRestriction(ISession session, RvmRestriction restriction)
        {
            RvmRestriction updatedRestriction = GetRvmRestriction(session, restriction.Guid);
            updatedRestriction.RestrictionSettings = restriction.RestrictionSettings;
            updatedRestriction.Name = restriction.Name;
            updatedRestriction.Description = restriction.Description;

            // Instances are matched by the ID of the supplied restriction object, which is assumed
            // to match the stored one found by guid.
            ICriteria instancesCriteria = session.CreateCriteria<RvmInstance>().Add(
                Restrictions.Eq("restriction.id", restriction.ID));
            IList<RvmInstance> instances = instancesCriteria.List<RvmInstance>();
            // These instances are loaded by this session and are not passed to Update. Their mode
            // changes reach the database through the session's change tracking when it flushes.
            foreach (RvmInstance instance in instances)
            {
                RvmInstanceState state = instance.Status.Mode;
                // The same rule as UpdateInstance: Revoked and PendingLockout instances keep their
                // mode, and all others are moved to PendingSync.
                bool fixedStatus = state == RvmInstanceState.Revoked ||
                    state == RvmInstanceState.PendingLockout;
                MakePendingSync(instance, fixedStatus);
            }

            session.Update(updatedRestriction);

            return updatedRestriction;
        }

        /// <summary>
        /// Creates and saves a new instance from an entitlement. Most fields are copied from the
        /// entitlement, and the mode starts at Preparing. A null entitlement returns null and saves
        /// nothing.
        /// </summary>
        public RvmInstance RegisterInstance(ISession session,
            ActiveDirectoryEntity activeDirectoryEntity,
            RvmEntitlement entitlement, Guid instanceVmId)
        {
            if(entitlement == null)
            {
                return null;
            }

            long candidateMacAddress = 0;
            // CacheExpirationDate is registration time plus CacheLifetime days; for example, a
            // lifetime of 7 gives a date seven days after LastSync.
            RvmInstance instance = new RvmInstance
            {
                Guid = instanceVmId,
                SourceVm = entitlement.SourceVm,
                User = activeDirectoryEntity,
                Restriction = entitlement.Restriction,
                LastSync = DateTime.UtcNow,
                CacheExpirationDate = DateTime.UtcNow.AddDays(
                        entitlement.Restriction.RestrictionSettings.CacheLifetime),
                RestrictionSettings = entitlement.Restriction.RestrictionSettings,
                BaseImage = entitlement.BaseImage,
                UploadPolicy = entitlement.UploadPolicy,
                Domain = entitlement.Domain,
                DomainAdmin = entitlement.DomainAdmin,
                AdminPassword = entitlement.AdminPassword,
                Pattern = entitlement.Pattern,
                Ou = entitlement.OU,
                PolicyNames = entitlement.PolicyNames,
                CertTemplate = entitlement.CertTemplate,
                RootCaCerts = entitlement.RootCaCerts,
                Reuse = entitlement.Reuse,
                Status = new RvmInstanceStatus
                {
                    Mode = RvmInstanceState.Preparing
                }
            };

            // Allocation has to happen before Save so the new instance does not count itself when
            // the highest address in the range is looked up.
            candidateMacAddress = GetCandidateMacAddressWithinRange(session,
                entitlement.MacAddressRangeStart,
                entitlement.MacAddressRangeEnd);
            // A result of 0 means no range is configured, and it is stored as a null MAC address
            // instead of zero.
            if (candidateMacAddress != 0)
            {
                instance.RestrictionSettings.MacAddress = candidateMacAddress;
            }
            else
            {
                instance.RestrictionSettings.MacAddress = null;
            }
            instance.MacAddressRangeStart = entitlement.MacAddressRangeStart;
            instance.MacAddressRangeEnd = entitlement.MacAddressRangeEnd;
            // The source VM's encryption key is copied only when the restriction enables
            // PowerOnPasswordToAd.
            if (entitlement.Restriction.RestrictionSettings.PowerOnPasswordToAd)
            {
                instance.EncryptionKey = entitlement.SourceVm.EncryptionKey;
            }
            // App layers are appended one by one to the instance's own collection instead of
            // replacing it with the entitlement's collection.
            if (entitlement.AppLayers != null)
            {
                foreach (BaseImage appLayer in entitlement.AppLayers)
                {
                    instance.AppLayers.Add(appLayer);
                }
            }

            // Save is used instead of Update because the entity is new to the session.
            session.Save(instance);
            return instance;
        }

        /// <summary>
        /// Marks a user task as canceled with a localized status text and a UTC end time. A null
        /// taskId, or a task that cannot be found, is ignored.
        /// </summary>
        public void CancelTask(ISession session, TaskId taskId)
        {
            if(taskId == null)
            {
                return;
            }
            Task userTask = GetUserTask(session, taskId);
            if (userTask != null)
            {
                userTask.StatusCode = TaskStatusCode.Canceled;
                userTask.Status = ManagementStrings.Canceled();
                userTask.EndTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Returns an unexecuted criteria over AuditEvent so callers can add filters, ordering and
        /// paging. The left outer join alias "operation" lets them refer to operation properties
        /// without dropping events that have no operation.
        /// </summary>
        public ICriteria ListDbAuditEvents(ISession session)
        {
            ICriteria criteria = session.CreateCriteria(typeof(AuditEvent)).CreateAlias(
                "operation", "operation", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            return criteria;
        }

        /// <summary>
        /// Returns the next MAC address to hand out in [start, end], or 0 when either bound is 0,
        /// which means no range is configured.
        /// </summary>
        private static long GetCandidateMacAddressWithinRange(ISession session,
            long macAddressRangeStart, long macAddressRangeEnd)
        {
            if (macAddressRangeStart == 0 || macAddressRangeEnd == 0)
            {
                return 0;
            }
            ICriteria criteria = session.CreateCriteria(typeof(RvmInstance));

            // Both bounds are inclusive.
            criteria = criteria.Add(Restrictions.And(
                Restrictions.Le("macAddress", macAddressRangeEnd),
                Restrictions.Ge("macAddress", macAddressRangeStart)));

            // Only the single highest address already used in the range is fetched. Gaps left
            // below it by deleted instances are not reused.
            criteria.AddOrder(Order.Desc("macAddress")).SetMaxResults(1);
            IList<RvmInstance> instances = criteria.List<RvmInstance>();
            // An empty range starts allocation at its first address.
            if (instances.IsEmpty())
            {
                return macAddressRangeStart;
            }

            // Example: for range 100 to 102 with highest used 101, the result is 102; with highest
            // used 102, the candidate is 103 and the method throws.
            long candidateMacAddress = (long)instances.First().RestrictionSettings.MacAddress + 1;
            // Running out of addresses is reported as an entitlement creation failure, so nothing
            // is saved for the new instance.
            if (candidateMacAddress > macAddressRangeEnd)
            {
                throw new StorageException(ServerEventMajorCode.CREATE_ENTITLEMENT_FAILED,
                    ServerEventMinorCode.RVM_MACADDRESSRANGE_NO_CAPACITY);
            }
            return candidateMacAddress;
        }

        /// <summary>
        /// Loads the events that overlap a window of duration on each side of startTime and keeps
        /// one representative per group in the user session's EventCache.
        /// </summary>
        private void GetEventsForAggregation(ISession session,
            DateTime startTime, TimeSpan duration)
        {
            // Example: startTime 12:00 with a one-hour duration matches events that start by 13:00
            // and last occur at 11:00 or later.
            ICriteria criteria = session.CreateCriteria(typeof(Event));

            // Extract all events which either start during the range or end during the range:
            criteria = criteria.Add(Restrictions.And(
                Restrictions.Le("startTime", (startTime + duration).ToUniversalTime()),
                Restrictions.Ge("lastTime", (startTime - duration).ToUniversalTime())));

            // Requires the session to be a SessionWrapper; any other session type makes this cast
            // throw.
            var wrapper = (SessionWrapper)session;
            // The cache is replaced, not added to, and it groups events by the comparer built with
            // the same duration.
            wrapper.UserSession.EventCache = new Dictionary<Event, Event>(
                new EventAggregationEqualityComparer(duration));

            foreach (Event @event in criteria.List())
            {
                Event cachedEvent;
                // The first event of each group that the comparer treats as equal becomes that
                // group's key and value, and later matches are skipped.
                if (!wrapper.UserSession.EventCache.TryGetValue(@event, out cachedEvent))
                {
                    wrapper.UserSession.EventCache.Add(@event, @event);
                }
            }
        }
    }
}
