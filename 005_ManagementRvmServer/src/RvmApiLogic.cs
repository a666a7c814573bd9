/*
 * Implements the RVM management operations: paged listings, entitlements, source VMs, instances,
 * restrictions with their USB class rules, certificates, and the machine-name and domain-join
 * setup run when an instance becomes ready. Most public methods follow the same order: validate
 * through the simple-validations object, which throws faults tagged with the method's major code,
 * then read or write through storage.RunQuery or RunUpdate with a storage-operations object.
 * Domain passwords and instance keys are scrambled before they are stored, and descrambled only
 * when handed back or used for provisioning. Machine names are built from a pattern with
 * {username} and {n} placeholders, kept within 15 counted bytes, and numbered after names already
 * in the directory cache and the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using NHibernate;
using NHibernate.Util;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.OfflineDomainJoin;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Regex = System.Text.RegularExpressions.Regex;

namespace Management.RvmServer
{
    /// <summary>
    /// Each public operation runs its validations before its own writes, so a failed check throws
    /// before that method stores anything. Helpers such as ValidateUserEntitled,
    /// ValidateMultipleVms and ValidateMacAddress signal failure by throwing
    /// FaultException&lt;ManagementServerFaultCode&gt;, not by returning a value.
    /// </summary>
    public class RvmApiLogic : IRvmApiLogic
    {
        #region Constants

        /// <summary>
        /// Replaced by the user name, trimmed by GenerateUserName to whatever budget the rest of
        /// the pattern leaves.
        /// </summary>
        private const string PLACEHOLDER_USER_NAME = "{username}";
        /// <summary>
        /// Replaced by the number chosen by GetNextIncrementalNumber. Its presence in a pattern
        /// also makes InstanceReady take syncLock.
        /// </summary>
        private const string PLACEHOLDER_INCREMENTAL_NUMBER = "{n}";
        /// <summary>
        /// Budget that LeftoverCharacterCount and the numbering loop measure names against, counted
        /// with GetByteCount rather than string length.
        /// </summary>
        private const int MAX_MACHINE_NAME_LENGTH = 15;

        #endregion Constants

        #region Variables

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RvmApiLogic));

        private readonly IStorage storage;
        private readonly IPagingStorageOperations pagingStorageOperations;
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly ISimpleValidations validate;
        private readonly IValidationMechanics validation;
        private readonly ICertificateStore certificateStore;
        /// <summary>
        /// Serializes machine-name numbering in InstanceReady, so two calls can't read the same
        /// existing names and pick the same number. It is an instance field, so it only covers
        /// calls made on the same object.
        /// </summary>
        private readonly object syncLock = new object();
        /// <summary>
        /// Built over the real Win32 wrapper and used by both provisioning paths in
        /// OfflineProvisionMachine.
        /// </summary>
        private readonly OfflineDomainJoin offlineDomainJoin;

        #endregion Variables

        #region Constructor

        /// <summary>
        /// Takes its collaborators from the RvmEnvironment and ManagementEnvironment registries, so
        /// those must be set up before the first object is created. The certificate store and the
        /// domain-join helper are created new for each object.
        /// </summary>
        public RvmApiLogic()
        {
            storage = RvmEnvironment.Storage;
            pagingStorageOperations = RvmEnvironment.PagingStorageOperations;
            commonStorageOperations = RvmEnvironment.CommonStorageOperations;
            validate = RvmEnvironment.SimpleValidations;
            validation = ManagementEnvironment.GetValidationMechanics();
            certificateStore = ManagementEnvironment.CreateCertificateStore();
            offlineDomainJoin = new OfflineDomainJoin(Win32Real.CreateWin32());
        }

        #endregion Constructor

        public QueryPage<RvmInstanceView> NextInstances(PageProperties pageProperties)
        {
            logger.TraceFormat("NextInstances({0})", pageProperties);

            // Fetches the page inside storage.RunQuery and rebuilds it field by field as a
            // QueryPage of the declared element type. The other Next* methods below follow the
            // same pattern.
            var queryPage = storage.RunQuery(s => pagingStorageOperations.NextInstances(s, pageProperties));

            return new QueryPage<RvmInstanceView>(queryPage.Elements, queryPage.PageCount, queryPage.PageIndex,
                                                         queryPage.TotalElements, queryPage.NextPageAvailable);
        }

        public QueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(PageProperties pageProperties)
        {
            logger.TraceFormat("NextRestrictions({0})", pageProperties);

            var queryPage = storage.RunQuery(s => pagingStorageOperations.NextRestrictions(s, pageProperties));

            return new QueryPage<RvmRestrictionWithEntitlementCount>(queryPage.Elements, queryPage.PageCount,
                                                                      queryPage.PageIndex, queryPage.TotalElements,
                                                                      queryPage.NextPageAvailable);
        }

        public QueryPage<RvmRestriction> NextRvmRestrictions(PageProperties pageProperties)
        {
            logger.TraceFormat("NextRvmRestrictions({0})", pageProperties);

            var queryPage = storage.RunQuery(s => pagingStorageOperations.NextRvmRestrictions(s, pageProperties));

            return new QueryPage<RvmRestriction>(queryPage.Elements, queryPage.PageCount,
                                                            queryPage.PageIndex, queryPage.TotalElements,
                                                            queryPage.NextPageAvailable);
        }

        public QueryPage<RvmEntitlement> NextEntitlements(PageProperties pageProperties)
        {
            logger.TraceFormat("NextEntitlements({0})", pageProperties);

            var queryPage = storage.RunQuery(s => pagingStorageOperations.NextEntitlements(s, pageProperties));

            return new QueryPage<RvmEntitlement>(queryPage.Elements, queryPage.PageCount, queryPage.PageIndex,
                                                          queryPage.TotalElements, queryPage.NextPageAvailable);
        }

        public QueryPage<RvmSourceVm> NextSourceVms(PageProperties pageProperties)
        {
            logger.TraceFormat("NextSourceVms({0})", pageProperties);

            var queryPage = storage.RunQuery(s => pagingStorageOperations.NextSourceVms(s, pageProperties));

            return new QueryPage<RvmSourceVm>(queryPage.Elements, queryPage.PageCount, queryPage.PageIndex,
                                                       queryPage.TotalElements, queryPage.NextPageAvailable);
        }

        public QueryPage<ActiveDirectoryEntity> NextActiveDirectoryUsersAndGroups(PageProperties pageProperties)
        {
            logger.TraceFormat("NextActiveDirectoryUsersAndGroups({0})", pageProperties);

            var queryPage = storage.RunQuery(s => pagingStorageOperations.NextActiveDirectoryUsersAndGroups(s, pageProperties));

            return new QueryPage<ActiveDirectoryEntity>(queryPage.Elements, queryPage.PageCount, queryPage.PageIndex,
                                                       queryPage.TotalElements, queryPage.NextPageAvailable);
        }

        /// <summary>
        /// Checks, in this order, a non-empty and unused name, an existing unexpired restriction
        /// and an existing source VM. After that come the optional policy, base layer and app
        /// layers. Optional inputs left null stay null and reach storage as null.
        /// </summary>
        public RvmEntitlement CreateEntitlement(IList<ActiveDirectoryEntity> adEntities, Guid sourceVmId, Guid restrictionId,
                                                       PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer,
                                                       IList<ImageIdentifier> appLayers, DomainInfo domainInfo, string name,
                                                       string url, string policyNames, string certTemplate, bool rootCaCerts,
                                                       bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            // Every validation below reports its fault under this major code.
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmAddEntitlementManagement;

            validate.ValidateRvmEntitlementNameNotEmpty(name, majorCode);
            validate.ValidateRvmEntitlementNameAlreadyExists(name, null, majorCode);
            var restriction = validate.ValidateRvmRestrictionExists(restrictionId, majorCode);
            validate.ValidateRestrictionNotExpired(restriction, majorCode);
            var sourceVm = validate.ValidateSourceVmExists(sourceVmId, majorCode);

            // An entity sent with ID -1 has no stored record yet, so it is replaced by the entity
            // that ValidateUserByUsernameIsInActiveDirectory resolves from its username. Entities
            // with any other ID are passed through unchanged. A null list stays null.
            if (adEntities != null)
            {
                var newAdEntities = new List<ActiveDirectoryEntity>();
                foreach (var adEntity in adEntities)
                {
                    if (adEntity.ID == -1)
                    {
                        var userFromAd = validate.ValidateUserByUsernameIsInActiveDirectory(adEntity.Username, majorCode);
                        newAdEntities.Add(userFromAd);
                    }
                    else
                    {
                        newAdEntities.Add(adEntity);
                    }
                }

                adEntities = newAdEntities;
            }

            Policy policy = null;
            if (policyIdentifier != null)
            {
                policy = validate.PolicyExists(policyIdentifier, majorCode);
            }

            BaseImage baseImage = null;
            if (baseLayer != null)
            {
                baseImage = storage.RunQuery(s => commonStorageOperations.GetBaseImageByBiIdentifier(s, baseLayer, false));
                validate.BaseImageExists(baseLayer, baseImage, majorCode);
            }

            IList<BaseImage> realAppLayers = null;
            if (appLayers != null)
            {
                // Identifiers that match no base image are dropped by the Where, so the resolved
                // list can be shorter than appLayers. ValidateBaseImagesExists is given both lists
                // for that reason.
                realAppLayers = storage.RunQuery(s => appLayers.Select(identifier => commonStorageOperations.GetBaseImageByBiIdentifier(s, identifier, false)).Where(bi => bi != null).ToList());
                validate.ValidateBaseImagesExists(appLayers, realAppLayers, majorCode);
            }

            // The domain password is scrambled into a copy of domainInfo before it reaches
            // storage. A null domainInfo, or one with a null password, passes through unchanged.
            return storage.RunUpdate(s => commonStorageOperations.AddRvmEntitlement(s, adEntities, sourceVm, restriction, policy, baseImage, realAppLayers,
                                                             ScrambleDomainInfo(domainInfo), name, url, policyNames, certTemplate, rootCaCerts,
                                                             reuse, macAddressRangeStart, macAddressRangeEnd));
        }

        /// <summary>
        /// Clears the policy and layer references on the loaded entitlement before returning it. A
        /// null result from storage is returned as null.
        /// </summary>
        public RvmEntitlement GetEntitlement(Guid entitlementId)
        {
            var entitlement = storage.RunQuery(s => commonStorageOperations.GetRvmEntitlement(s, entitlementId));
            return ResetRvmEntitlement(entitlement);
        }

        /// <summary>
        /// Builds a new entitlement from an existing one under a new name. Nullable arguments that
        /// are absent reach storage as null, next to the source entitlement. The name and existence
        /// checks run before any of the optional lookups.
        /// </summary>
        public RvmEntitlement DuplicateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId,
                                                          PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer,
                                                          IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers,
                                                          DomainInfo domainInfo, 
                                                          string name, string url, string policyNames,
                                                          string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmDuplicateEntitlementManagement;

            validate.ValidateRvmEntitlementNameNotEmpty(name, majorCode);
            validate.ValidateRvmEntitlementNameAlreadyExists(name, null, majorCode);
            var entitlement = validate.ValidateEntitlementExist(entitlementId, majorCode);

            RvmRestriction restriction = null;
            if (restrictionId.HasValue)
            {
                restriction = validate.ValidateRvmRestrictionExists(restrictionId.Value, majorCode);
            }

            RvmSourceVm sourceVm = null;
            if (sourceVmId.HasValue)
            {
                sourceVm = validate.ValidateSourceVmExists(sourceVmId.Value, majorCode);
            }

            Policy policy = null;
            if (policyIdentifier != null)
            {
                policy = validate.PolicyExists(policyIdentifier, majorCode);
            }

            BaseImage baseImage = null;
            if (baseLayer != null)
            {
                baseImage = storage.RunQuery(s => commonStorageOperations.GetBaseImageByBiIdentifier(s, baseLayer, false));
                validate.BaseImageExists(baseLayer, baseImage, majorCode);
            }

            IList<BaseImage> realAddedAppLayers = null;
            // Added layers are resolved only when a new base layer is also given. With baseLayer
            // null, null is passed on for the added layers. Removed layers below are resolved
            // whether or not a base layer is given.
            if (baseLayer != null && addedLayers != null)
            {
                realAddedAppLayers = storage.RunQuery(s => addedLayers.Select(identifier => commonStorageOperations.GetBaseImageByBiIdentifier(s, identifier, false)).Where(bi => bi != null).ToList());
                validate.ValidateBaseImagesExists(addedLayers, realAddedAppLayers, majorCode);
            }

            IList<BaseImage> realRemovedAppLayers = null;
            if(removedLayers != null)
            {
                realRemovedAppLayers = storage.RunQuery(s => removedLayers.Select(identifier => commonStorageOperations.GetBaseImageByBiIdentifier(s, identifier, false)).Where(bi => bi != null).ToList());
                validate.ValidateBaseImagesExists(removedLayers, realRemovedAppLayers, majorCode);
            }

            // Expiry is checked on the new restriction when one was given, otherwise on the source
            // entitlement's restriction.
            validate.ValidateRestrictionNotExpired(restriction ?? entitlement.Restriction, majorCode);

            // Keeps the incoming domain info as it is when its password equals the stored one, and
            // scrambles it otherwise. A null new value yields null.
            var realDomainInfo = GetUpdatedDomainInfo(entitlement.DomainInfo, domainInfo);
            return storage.RunUpdate(s => commonStorageOperations.DuplicateEntitlement(s, entitlement, adEntities, sourceVm, restriction, policy, baseImage,
                                                                 realAddedAppLayers, realRemovedAppLayers, realDomainInfo, name,
                                                                 url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd));
        }

        /// <summary>
        /// Finds the entitlement a user gets for one source VM. A direct user entitlement wins;
        /// otherwise the first entitlement found through the user's token groups is used. With
        /// neither, a fault with NoEntitlementWasApplied and the user name is thrown.
        /// </summary>
        public RvmEntitlement GetEntitlementForUser(string userName, Guid sourceVmId)
        {
            // DOMAIN\name becomes name before any check, so both forms resolve the same user.
            userName = StripDomainFromUserName(userName);
            const ServerEventMajorCode majorCode = ServerEventMajorCode.GetRvmEntitlementForUserManagement;
            validate.ValidateUsernameIsNotNull(userName, majorCode);
            validate.ValidateGuidIsNotNull(sourceVmId, majorCode);
            validate.ValidateGuidNotEmpty(sourceVmId, majorCode);

            var sourceVm = validate.ValidateSourceVmExists(sourceVmId, majorCode);
            // When this returns a non-empty SID the user is looked up by that SID, otherwise by
            // name. The same two-way lookup appears in the public GetUserEntitlemnets and in
            // RegisterInstance.
            var sidForUsername = validate.ValidateUsernameEqualsToTheExecutorUser(userName, majorCode);

            ActiveDirectoryEntity user;
            if (string.IsNullOrEmpty(sidForUsername))
            {
                user = validate.ValidateUserByUsernameIsInActiveDirectory(userName, majorCode);
            }
            else
            {
                user = validate.ValidateUserBySidIsInActiveDirectory(sidForUsername, majorCode);
            }

            // The Active Directory group search runs only when the direct lookup returns null.
            // That search is limited to this source VM's entitlements.
            RvmEntitlement entitlementForUser = storage.RunUpdate(s => commonStorageOperations.GetEntitlementForUser(s, user.ID, sourceVmId)) ??
                                                GetUserGroupsEntitlements(sourceVm, user).FirstOrDefault();
            if (entitlementForUser == null)
            {
                throw new FaultException<ManagementServerFaultCode>(
                    new ManagementServerFaultCode(
                        majorCode,
                        ServerEventMinorCode.GetRvmEntitlementForUserMGMTNoEntitlementWasApplied, userName
                        ));
            }

            return ResetRvmEntitlement(entitlementForUser);
        }

        /// <summary>
        /// Returns every entitlement the user holds directly or through groups, across all source
        /// VMs, with USB restrictions attached and policy and layer references cleared.
        /// </summary>
        public IList<RvmEntitlement> GetUserEntitlemnets(string userName)
        {
            userName = StripDomainFromUserName(userName);
            const ServerEventMajorCode majorCode = ServerEventMajorCode.GetRvmUserEntitlementsManagement;
            validate.ValidateUsernameIsNotNull(userName, majorCode);
            var sidForUsername = validate.ValidateUsernameEqualsToTheExecutorUser(userName, majorCode);

            ActiveDirectoryEntity user;
            if (string.IsNullOrEmpty(sidForUsername))
            {
                user = validate.ValidateUserByUsernameIsInActiveDirectory(userName, majorCode);
            }
            else
            {
                user = validate.ValidateUserBySidIsInActiveDirectory(sidForUsername, majorCode);
            }

            var theEntitlementsTheUserApplies = GetUserEntitlemnets(user);
            return ResetRvmEntitlements(theEntitlementsTheUserApplies);
        }

        /// <summary>
        /// Merges group entitlements for all source VMs (vm passed as null) with the user's direct
        /// ones and removes duplicates by ID. It then attaches each entitlement's policy USB table
        /// to its Restriction, so every entitlement here must have a Restriction.
        /// ValidateUserEntitled and ValidateMultipleVms also call it.
        /// </summary>
        private List<RvmEntitlement> GetUserEntitlemnets(ActiveDirectoryEntity user)
        {
            IEnumerable<RvmEntitlement> groupEntitlements = GetUserGroupsEntitlements(null, user);
            var userEntitlements = storage.RunQuery(s => commonStorageOperations.GetSourceVmsForUser(s, user.ID));

            logger.TraceFormat("User {0} has {1} direct entitlments", user, userEntitlements.Count);

            var entitlements = RemoveDuplicateEntitlements(groupEntitlements, userEntitlements);

            logger.TraceFormat("User {0} has {1} distinct entitlments", user, entitlements.Count);

            foreach (var entitlement in entitlements)
            {
                // Fills in the full USB class table for the restriction: stored classes are marked
                // allowed and the rest are added as blocked.
                entitlement.Restriction.UsbRestrictions = GetPolicyUsbRestrictions(entitlement.Restriction.ID);
            }
            
            return entitlements;
        }

        /// <summary>
        /// Concatenates group entitlements, then user entitlements (either may be null), and keeps
        /// the first object seen for each ID. An entitlement reachable both ways is therefore
        /// returned as its group-derived object. Example: group IDs [5, 7] and user IDs [7, 9] give
        /// one entitlement each for 5, 7 and 9.
        /// </summary>
        public static List<RvmEntitlement> RemoveDuplicateEntitlements(IEnumerable<RvmEntitlement> groupEntitlements, IEnumerable<RvmEntitlement> userEntitlements)
        {
            var entitlements = new List<RvmEntitlement>();
            if (groupEntitlements != null)
            {
                entitlements.AddRange(groupEntitlements);
            }

            if (userEntitlements != null)
            {
                entitlements.AddRange(userEntitlements);
            }

            // Remove ducplicate entitlements (same entitlement could apply through multiple ad groups)
            var dict = new Dictionary<long, RvmEntitlement>();
            foreach (var rvmEntitlement in entitlements)
            {
                // The ContainsKey check keeps the first occurrence; assigning through the indexer
                // alone would keep the last.
                if (!dict.ContainsKey(rvmEntitlement.ID))
                {
                    dict[rvmEntitlement.ID] = rvmEntitlement;
                }
            }

            // The same list object is cleared and refilled as the result.
            entitlements.Clear();
            entitlements.AddRange(dict.Values);
            return entitlements;
        }

        /// <summary>
        /// Differs from CreateEntitlement and DuplicateEntitlement in two ways: the name check
        /// passes the entitlement's current name instead of null, and added layers are resolved
        /// whether or not a new base layer is given.
        /// </summary>
        public RvmEntitlement UpdateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities,
                                                       Guid? sourceVmId, Guid? restrictionId,
                                                       PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer,
                                                       IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers,
                                                       DomainInfo domainInfo, string name, string url, string policyNames,
                                                       string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmUpdateEntitlementManagement;

            var entitlement = validate.ValidateEntitlementExist(entitlementId, majorCode);
            validate.ValidateRvmEntitlementNameNotEmpty(name, majorCode);
            validate.ValidateRvmEntitlementNameAlreadyExists(name, entitlement.Name, majorCode);

            RvmRestriction restriction = null;
            if (restrictionId.HasValue)
            {
                restriction = validate.ValidateRvmRestrictionExists(restrictionId.Value, majorCode);
            }

            RvmSourceVm sourceVm = null;
            if (sourceVmId.HasValue)
            {
                sourceVm = validate.ValidateSourceVmExists(sourceVmId.Value, majorCode);
            }
            
            // Checked against the replacement restriction when one is given, otherwise against the
            // current one. This runs before the policy and image lookups.
            validate.ValidateRestrictionNotExpired(restriction ?? entitlement.Restriction, majorCode);

            Policy policy = null;
            if (policyIdentifier != null)
            {
                policy = validate.PolicyExists(policyIdentifier, majorCode);
            }

            BaseImage baseImage = null;
            if (baseLayer != null)
            {
                baseImage = storage.RunQuery(s => commonStorageOperations.GetBaseImageByBiIdentifier(s, baseLayer, false));
                validate.BaseImageExists(baseLayer, baseImage, majorCode);
            }

            IList<BaseImage> realAddedAppLayers = null;
            if (addedLayers != null)
            {
                realAddedAppLayers = storage.RunQuery(s => addedLayers.Select(identifier => commonStorageOperations.GetBaseImageByBiIdentifier(s, identifier, false)).Where(bi => bi != null).ToList());
                validate.ValidateBaseImagesExists(addedLayers, realAddedAppLayers, majorCode);
            }
            
            IList<BaseImage> realRemovedAppLayers = null;
            if (removedLayers != null)
            {
                realRemovedAppLayers = storage.RunQuery(s => removedLayers.Select(identifier => commonStorageOperations.GetBaseImageByBiIdentifier(s, identifier, false)).Where(bi => bi != null).ToList());
                validate.ValidateBaseImagesExists(removedLayers, realRemovedAppLayers, majorCode);
            }

            // Same rule as in DuplicateEntitlement: a password equal to the stored one is kept,
            // and any other one is scrambled.
            var realDomainInfo = GetUpdatedDomainInfo(entitlement.DomainInfo, domainInfo);
            return storage.RunQuery(s => commonStorageOperations.UpdateEntitlement(s, entitlementId, adEntities, sourceVm, restriction, policy, baseImage,
                                                     realAddedAppLayers, realRemovedAppLayers, realDomainInfo,
                                                     name, url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd));
        }

        /// <summary>
        /// Validates every ID before the single delete call, so one bad ID throws before anything
        /// is removed.
        /// </summary>
        public void DeleteEntitlements(IList<Guid> entitlementIds)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmRemoveEntitlementManagement;

            foreach (var entitlementId in entitlementIds)
            {
                validate.ValidateGuidIsNotNull(entitlementId, majorCode);
                validate.ValidateGuidNotEmpty(entitlementId, majorCode);
                validate.ValidateEntitlementExist(entitlementId, majorCode);
            }

            storage.RunUpdate(s => commonStorageOperations.DeleteEntitlements(s, entitlementIds));
        }

        /// <summary>
        /// Applies ResetRvmEntitlement to each element in place and returns the same list. A null
        /// list stays null.
        /// </summary>
        private IList<RvmEntitlement> ResetRvmEntitlements(IList<RvmEntitlement> entitlements)
        {
            if (entitlements == null)
            {
                return null;
            }

            foreach (var entitlement in entitlements)
            {
                ResetRvmEntitlement(entitlement);
            }

            return entitlements;
        }

        /// <summary>
        /// Changes the given object itself: UploadPolicy, AppLayers and BaseImage are set to null
        /// before the entitlement is handed out by the public methods here.
        /// </summary>
        private RvmEntitlement ResetRvmEntitlement(RvmEntitlement entitlement)
        {
            if (entitlement == null)
            {
                return null;
            }

            entitlement.UploadPolicy = null;
            entitlement.AppLayers = null;
            entitlement.BaseImage = null;
            return entitlement;
        }

        /// <summary>
        /// Runs rvmCryptoUtil.exe on the .vmx file and password and builds the key from its
        /// standard output. The first two lines are discarded. After that, lines are joined without
        /// separators until a line containing '*' or the end of the stream. Output is read before
        /// WaitForExit, so the child can't stall on a full redirected pipe.
        /// </summary>
        private string ExtractEncryptionKey(string filePath, string password)
        {
            var process = new Process();
            process.StartInfo.WorkingDirectory = @"C:\mirage\mirage\main\3rdParty\rvmCrypto";
            process.StartInfo.FileName = @"C:\mirage\mirage\main\3rdParty\rvmCrypto\rvmCryptoUtil.exe";
            const string format = "{0} {1}";
            // Both values go through QuoteArgument so that spaces, quotes and trailing backslashes
            // reach the tool as one argument each.
            process.StartInfo.Arguments = string.Format(format, QuoteArgument(filePath), QuoteArgument(password));
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();

            string encryptionKey = "";
            // If the tool prints fewer than two lines, ReadLine returns null here, and the loop
            // below then sees the end of the stream.
            for (int i = 0; i < 2; i++)
            {
                process.StandardOutput.ReadLine();
            }

            while (!process.StandardOutput.EndOfStream)
            {
                var line = process.StandardOutput.ReadLine();
                // The line containing '*' ends the key and is not part of it.
                if (line.Contains("*"))
                {
                    break;
                }

                encryptionKey += line;
            }
            process.WaitForExit();
            
            return encryptionKey;
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line parsing rules. Backslashes directly
        /// before a quote are doubled and the quote is escaped; trailing backslashes are doubled
        /// because the closing quote follows them. Examples: a"b gives "a\"b", C:\dir\ gives
        /// "C:\dir\\", and null gives "".
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            var escaped = Regex.Replace(argument ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// When a password is set, the VMX text is written to a temporary .vmx file so
        /// ExtractEncryptionKey can read it, and the key is set on the source VM before it is
        /// saved. The GUID uniqueness check is skipped for an empty Guid; the name check always
        /// runs.
        /// </summary>
        public RvmSourceVm CreateSourceVm(RvmSourceVm sourceVm)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmCreateSourceVmMangement;

            if (!string.IsNullOrEmpty(sourceVm.Password))
            {
                var currentWorkingDirectory = Path.GetTempPath();
                // GetTempFileName returns a full path, so Path.Combine returns it unchanged. Only
                // the .tmp suffix is swapped for .vmx to give the name handed to the tool.
                var vmxFilePath = Path.Combine(currentWorkingDirectory, Path.GetTempFileName().Replace(".tmp", ".vmx"));
                File.WriteAllText(vmxFilePath, sourceVm.VmxContent);
                sourceVm.EncryptionKey = ExtractEncryptionKey(vmxFilePath, sourceVm.Password);
                File.Delete(vmxFilePath);
            }

            if (!Guid.Empty.Equals(sourceVm.Guid))
            {
                validate.ValidateSourceVmAlreadyExists(sourceVm.Guid, majorCode);
            }
            // Passes -1 as the ID, where UpdateSourceVm passes the VM's own ID.
            validate.ValidateSourceVmNameAlreadyExists(sourceVm.Name, -1, majorCode);

            return storage.RunUpdate(s => commonStorageOperations.AddRvmSourceVm(s, sourceVm));
        }

        public RvmSourceVm GetSourceVm(Guid sourceVmId)
        {
            return storage.RunQuery(s => commonStorageOperations.GetSourceVm(s, sourceVmId));
        }

        public RvmSourceVm UpdateSourceVm(RvmSourceVm sourceVm)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmUpdateSourceVmMangement;
            validate.ValidateSourceVmNameAlreadyExists(sourceVm.Name, sourceVm.ID, majorCode);

            return storage.RunUpdate(s => commonStorageOperations.UpdateSourceVm(s, sourceVm));
        }

        /// <summary>
        /// The in-use check runs before deletion, and it takes no major code.
        /// </summary>
        public void DeleteSourceVm(Guid sourceVmId)
        {
            validate.ValidateSourceVmNotInUse(sourceVmId);
            storage.RunUpdate(s => commonStorageOperations.DeleteSourceVm(s, sourceVmId));
        }

        /// <summary>
        /// Updates the settings and status, then replaces the instance's stored USB rules with the
        /// entries from settings that are allowed or unset. Denied entries aren't stored, because
        /// GetUsbClasses reports any missing class as blocked. settings must be non-null. The
        /// refreshed view is read back last.
        /// </summary>
        public RvmInstanceView UpdateInstance(Guid instanceId, RvmRestrictionSettings settings, RvmInstanceStatus status, ActiveDirectoryEntity user)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmUpdateInstanceManagement;
            validate.ValidateGuidIsNotNull(instanceId, majorCode);
            validate.ValidateGuidNotEmpty(instanceId, majorCode);
            var instance = validate.ValidateInstanceExist(instanceId, majorCode);
            validate.ValidateInstanceNotArchived(instanceId, majorCode);
            storage.RunUpdate(s=>commonStorageOperations.UpdateInstance(s, instanceId, settings, status));
          // A null UsbRestrictions list is passed as null to UpdateUsbRestrictions, not as an
          // empty sequence.
          storage.RunUpdate(s => commonStorageOperations.UpdateUsbRestrictions(s, instance.ID,
            settings.UsbRestrictions == null ? null : settings.UsbRestrictions.Select(x=>new RvmUsbInstanceRestriction(x)).Where(x=>x.Allow == true || x.Allow == null)));

            return storage.RunQuery(s => commonStorageOperations.GetRvmInstanceView(s, instanceId));
        }

      /// <summary>
      /// Stores the given key scrambled on the instance after the access, archive and revoke
      /// checks. GetInstanceKey reverses the scrambling.
      /// </summary>
      public void UpdateInstanceKey(Guid guid, string clearTextKey)
      {
        const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmWipeInstanceManagement;
        validate.ValidateGuidIsNotNull(guid, majorCode);
        validate.ValidateGuidNotEmpty(guid, majorCode);

        validate.ValidateInstanceExist(guid, majorCode);

        // validation
        var instance = validate.ValidateInstanceExist(guid, majorCode);
        validate.ValidateAccess(instance, majorCode);
        validate.ValidateInstanceNotArchived(guid, majorCode);
        validate.ValidateInstanceNotRevoked(guid, majorCode);

        IScrambler scrmabler;
        scrmabler = new Scrambler();
        instance.EncryptionKey = scrmabler.Scramble(clearTextKey);

        storage.RunUpdate(s => commonStorageOperations.UpdateInstanceSimple(s, instance));
      }

      /// <summary>
      /// Clears the stored key, but only for an instance that passes ValidateInstanceWiped.
      /// Archived and revoked state aren't checked here.
      /// </summary>
      public void DeleteInstanceKey(Guid guid)
      {
        const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmDeleteInstanceKeyManagement;
        validate.ValidateGuidIsNotNull(guid, majorCode);
        validate.ValidateGuidNotEmpty(guid, majorCode);

        // validation
        var instance = validate.ValidateInstanceExist(guid, majorCode);
        validate.ValidateAccess(instance, majorCode);
        validate.ValidateInstanceWiped(instance, majorCode);

        instance.EncryptionKey = null;

        storage.RunUpdate(s => commonStorageOperations.UpdateInstanceSimple(s, instance));
      }

      /// <summary>
      /// Returns the descrambled key after the same checks as UpdateInstanceKey, or null when no
      /// key is stored.
      /// </summary>
      public String GetInstanceKey(Guid guid)
      {
        const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmGetClientInstanceKeyManagement;
        validate.ValidateGuidIsNotNull(guid, majorCode);
        validate.ValidateGuidNotEmpty(guid, majorCode);

        // validation
        var instance = validate.ValidateInstanceExist(guid, majorCode);
        validate.ValidateAccess(instance, majorCode);
        validate.ValidateInstanceNotArchived(guid, majorCode);
        validate.ValidateInstanceNotRevoked(guid, majorCode);

        String encryptionKey = instance.EncryptionKey;
        if (encryptionKey != null)
        {
          IScrambler scrmabler;
          scrmabler = new Scrambler();
          return scrmabler.Descramble(encryptionKey);
        }
        else
          return null;
      }

      /// <summary>
      /// All GUIDs are validated before the single bulk update, and the views are read back after
      /// it.
      /// </summary>
      public IList<RvmInstanceView> UpdateMultipleInstances(RvmRestrictionSettingsMultipleInstances settings)
      {
          const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmUpdateInstanceManagement;

          validate.ValidateInstancesExist(settings.InstancesGuids, majorCode);

          storage.RunUpdate(s => commonStorageOperations.UpdateMultipleInstances(s, settings));

          return storage.RunQuery(s => commonStorageOperations.GetRvmMultipleInstancesView(s, settings.InstancesGuids));
      }

        public RvmInstanceView UpdateInstanceDomainJoinBlob(Guid instanceId, string blob)
        {
            return storage.RunQuery(s => commonStorageOperations.GetRvmInstanceView(s, instanceId));
        }

        /// <summary>
        /// Archives the instance's CVD first, where failures are only logged, and then deletes the
        /// instance record.
        /// </summary>
        public void DeleteInstance(Guid id)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmRemoveInstanceManagement;
            validate.ValidateGuidIsNotNull(id, majorCode);
            validate.ValidateGuidNotEmpty(id, majorCode);
            var instance = validate.ValidateInstanceExist(id, majorCode);

            DeleteInstanceCvds(instance);

            storage.RunUpdate(s => commonStorageOperations.DeleteInstance(s, id));
        }

        /// <summary>
        /// Does nothing when there is no PvdId or when the admin API finds no matching Pvd. An
        /// archive failure is logged and swallowed, so the instance deletion still goes ahead.
        /// </summary>
        private static void DeleteInstanceCvds(RvmInstance instance)
        {
            if (instance.PvdId != null)
            {
                var pvdIdList = new List<PvdId>();
                pvdIdList.Add(instance.PvdId);

                var adminApiLogic = ManagementEnvironment.GetAdminApiLogic();
                IList<Pvd> pvds = adminApiLogic.GetPvds(pvdIdList);
                if (pvds.Count != 0)
                {
                    try
                    {
                        adminApiLogic.ArchiveCvd(pvdIdList);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to delete instance CVD", e);
                    }
                }
            }
        }

        /// <summary>
        /// Archives the instance, then reads its view back in a separate query.
        /// </summary>
        public RvmInstanceView ArchiveInstance(Guid id)
        {
            storage.RunUpdate(s => commonStorageOperations.ArchiveInstance(s, id));
            return storage.RunQuery(s => commonStorageOperations.GetRvmInstanceView(s, id));
        }

        /// <summary>
        /// Collects the PvdIds of the listed instances and archives their CVDs if any Pvd exists.
        /// The instances are then deleted even if archiving threw.
        /// </summary>
        public void DeleteInstances(IList<long> instancesIds)
        {
            var instances = storage.RunQuery(s => pagingStorageOperations.GetInstances(s, instancesIds)).AsList();

            var pvdIds = instances
                .Where(instance => instance.PvdId != null)
                .Select(instance => instance.PvdId)
                .ToList();

            var adminApiLogic = ManagementEnvironment.GetAdminApiLogic();
            IList<Pvd> pvds = adminApiLogic.GetPvds(pvdIds);

            TryToArchiveCvds(pvds, adminApiLogic, pvdIds);

            storage.RunUpdate(s => commonStorageOperations.DeleteInstances(s, instancesIds));
        }

        /// <summary>
        /// Archives CVDs the same way as DeleteInstances, then wipes the instances, recording the
        /// given user, and returns their refreshed views.
        /// </summary>
        public IList<RvmInstanceView> WipeInstances(IList<long> instancesIds, string user)
        {
            var instances = storage.RunQuery(s => pagingStorageOperations.GetInstances(s, instancesIds)).AsList();

            var pvdIds = instances
                .Where(instance => instance.PvdId != null)
                .Select(instance => instance.PvdId)
                .ToList();

            var adminApiLogic = ManagementEnvironment.GetAdminApiLogic();
            IList<Pvd> pvds = adminApiLogic.GetPvds(pvdIds);

            TryToArchiveCvds(pvds, adminApiLogic, pvdIds);

            storage.RunUpdate(s => commonStorageOperations.WipeInstances(s, instancesIds, user));
            return storage.RunQuery(s => pagingStorageOperations.GetInstancesView(s, instancesIds)).AsList();
        }

        /// <summary>
        /// Archives the whole pvdIds list when GetPvds found at least one Pvd; for example, three
        /// IDs of which one exists still passes all three to ArchiveCvd. An exception is logged and
        /// swallowed so the caller's delete or wipe still runs.
        /// </summary>
        private void TryToArchiveCvds(IList<Pvd> pvds, IAdminApiLogic adminApiLogic, List<PvdId> pvdIds)
        {
            if (pvds.Count != 0)
            {
                try
                {
                    adminApiLogic.ArchiveCvd(pvdIds);
                }
                catch (Exception e)
                {
                    logger.Error("Archive CVD failed. Instances will be deleted", e);
                }
            }
        }

        public IList<RvmInstanceView> ArchiveInstances(IList<long> instancesIds)
        {
            storage.RunQuery(s => commonStorageOperations.ArchiveInstances(s, instancesIds));
            return storage.RunQuery(s => pagingStorageOperations.GetInstancesView(s, instancesIds)).AsList();
        }

        /// <summary>
        /// USB rules are added after the restriction is stored because they are keyed by the new
        /// restriction's ID. Only allowed or unset entries are saved, and the returned list is the
        /// full class table.
        /// </summary>
        public RvmRestriction AddRvmRestriction(RvmRestriction restriction)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmCreateRestrictionManagement;

            validate.ValidateRestrictionNameAlreadyExists(restriction.Name, -1, majorCode);

            var viewRestriction = storage.RunUpdate(s => commonStorageOperations.AddRvmRestriction(s, restriction));

            viewRestriction.UsbRestrictions = AddPolicyUsbRestrictions(viewRestriction.ID, restriction.UsbRestrictions);
            return viewRestriction;
        }

        /// <summary>
        /// Registers a new instance VM for a user under an entitlement and returns the settings the
        /// client applies. Order: argument checks, user resolution, entitlement existence and
        /// expiry, instance uniqueness, then ValidateUserEntitled, ValidateMultipleVms and
        /// ValidateMacAddress, each of which throws on failure. A null instance or null settings
        /// from storage gives a null result with only a warning logged.
        /// </summary>
        public RvmRestrictionSettings RegisterInstance(string username, Guid entitlementId, Guid instanceVmId)
        {
            logger.DebugFormat("RegisterInstance(username:{0}, entitlementId:{1}, instanceVmId:{2})", username, entitlementId, instanceVmId);

            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmRegisterManagement;
            validate.ValidateGuidIsNotNull(instanceVmId, majorCode);
            validate.ValidateGuidNotEmpty(instanceVmId, majorCode);
            validate.ValidateGuidIsNotNull(entitlementId, majorCode);
            validate.ValidateGuidNotEmpty(entitlementId, majorCode);
            validate.ValidateUsernameIsNotNull(username, majorCode);

            // Stripped so that DOMAIN\name and name resolve the same user.
            username = StripDomainFromUserName(username);
            var sidForUsername = validate.ValidateUsernameEqualsToTheExecutorUser(username, majorCode);

            ActiveDirectoryEntity user;
            if (string.IsNullOrEmpty(sidForUsername))
            {
                user = validate.ValidateUserByUsernameIsInActiveDirectory(username, majorCode);
            }
            else
            {
                user = validate.ValidateUserBySidIsInActiveDirectory(sidForUsername, majorCode);
            }

            var entitlement = validate.ValidateEntitlementExist(entitlementId, majorCode);
            validate.ValidateRestrictionNotExpired(entitlement.Restriction, majorCode);
            validate.ValidateInstanceUnique(instanceVmId, majorCode);

            ValidateUserEntitled(user, entitlement);
            ValidateMultipleVms(user, entitlement);
            ValidateMacAddress(entitlement);

            RvmRestrictionSettings settings = null;
            try
            {
                var instance =
                    storage.RunUpdate(s => commonStorageOperations.RegisterInstance(s, user, entitlement, instanceVmId));
                if (instance != null)
                {
                    // The instance's restriction object takes precedence; RestrictionSettings is
                    // the fallback.
                    settings = instance.Restriction ?? instance.RestrictionSettings;
                }

                if (settings != null)
                {
                    settings.Certificates = storage.RunQuery(s => commonStorageOperations.GetAllCertificates(s));
                    // Copies the entitlement's policy USB rules onto the new instance, then reads
                    // them back with forPolicyDictionary set, which adds the 0x0A entry when class
                    // 0x02 is allowed.
                    AddInstanceUsbRestrictions(instance.ID, GetPolicyUsbRestrictions(entitlement.Restriction.ID));
                    settings.UsbRestrictions = GetInstanceUsbRestrictions(instance.ID, true);
                    settings.Revoked = instance.Revoked;
                    settings.Wiped = instance.Wiped;
                    // HasDjoin is true whenever the instance has a non-empty Domain.
                    settings.HasDjoin = !string.IsNullOrEmpty(instance.Domain);
                    // These two flags come from instance.RestrictionSettings even when settings is
                    // instance.Restriction, so RestrictionSettings must be non-null.
                    settings.RequirePasswordChange = instance.RestrictionSettings.RequirePasswordChange;
                    settings.PowerOnPasswordToAd = instance.RestrictionSettings.PowerOnPasswordToAd;
                    settings.MacAddress = instance.MacAddress;

                    logger.TraceFormat("Successfully registered an instnace GUID: {0}", instanceVmId);
                    logger.Trace(settings.ToString());
                }
                else
                {
                    logger.WarnFormat("Unable to find settings for instnace GUID: {0}", instanceVmId);
                }
            }
            catch (Ralsalia.Server.Common.Database.StorageException e)
            {
                // Only the duplicate-VM storage error is turned into a client fault; any other
                // StorageException is rethrown.
                if (e.MinorCode == ServerEventMinorCode.RvmRegisterInstanceMGMTDuplicateVm)
                {
                    throw new FaultException<ManagementServerFaultCode>(
                        new ManagementServerFaultCode(
                            majorCode,
                            ServerEventMinorCode.RvmRegisterInstanceMGMTDuplicateVm, ""
                            ));
                }
                throw e;
            }

            return settings;
        }

        /// <summary>
        /// Rejects a range whose start is above its end, for example start 20 and end 10. A start
        /// equal to the end passes.
        /// </summary>
        private void ValidateMacAddress(RvmEntitlement entitlement)
        {
            if (entitlement.MacAddressRangeStart > entitlement.MacAddressRangeEnd)
            {
                throw new FaultException<ManagementServerFaultCode>(
                       new ManagementServerFaultCode(ServerEventMajorCode.RvmRegisterManagement,
                           ServerEventMinorCode.RvmServerErrorClientEntitlementWithInvalidMacRange, "")
               );
            }
        }

        /// <summary>
        /// Refuses a registration that would clash with the user's live instances of the same
        /// source VM; instances flagged Removed or Failed are ignored. Three cases throw, in order:
        /// an instance without a restriction that doesn't allow multiples, an instance whose
        /// restriction doesn't allow multiples, and any instance with a restriction while some
        /// entitlement of the user for this VM disallows multiples.
        /// </summary>
        private void ValidateMultipleVms(ActiveDirectoryEntity user, RvmEntitlement userEntitlement)
        {
            var rvmInstances = storage.RunQuery(s => commonStorageOperations.GetUserInstances(s, user));
            rvmInstances = rvmInstances.Where(DontFaultOnFailedAndRemovedStatuses()).ToList();
            rvmInstances = rvmInstances.Where(x => x.SourceVm.ID == userEntitlement.SourceVm.ID).ToList();

            // First case: the instance has no restriction, so the instance's own
            // AllowMultipleInstances flag decides.
            var sameImageForDifferentTemplates = rvmInstances.Where(x=>x.Restriction == null && !x.AllowMultipleInstances).ToList();
            if (sameImageForDifferentTemplates.Any())
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(
                       ServerEventMajorCode.RvmRegisterManagement,
                       ServerEventMinorCode.RvmRegisterInstanceMGMTMachineAlreadyExists,
                       sameImageForDifferentTemplates.First().ID.ToString()));
            }

            // Second case: the restriction's flag decides. The fault carries both the instance ID
            // and the restriction ID.
            var sameImageForSameTemplate = rvmInstances.Where(x => x.Restriction != null && !x.Restriction.AllowMultipleInstances).ToList();
            if (sameImageForSameTemplate.Any())
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(
                       ServerEventMajorCode.RvmRegisterManagement,
                       ServerEventMinorCode.RvmRegisterInstanceMGMTTemplateAlreadyExist,
                       sameImageForSameTemplate.First().ID.ToString(), sameImageForSameTemplate.First().Restriction.ID.ToString()));
            }

            // Covers every entitlement of the user for this source VM, direct or through groups,
            // not only the one being registered. This lazy sequence is filtered again on each
            // Count, Any and First.
            var userEntitlimentsForSameVmBlockingMultiple = GetUserEntitlemnets(user).Where(e => e.SourceVm.ID == userEntitlement.SourceVm.ID && !e.Restriction.AllowMultipleInstances);
            logger.TraceFormat("User {0} has {1} userEntimentsForSameVmBlockingMultiple", user, userEntitlimentsForSameVmBlockingMultiple.Count());

            var newInstancesAllowing = rvmInstances.Where(x => x.Restriction != null);
            logger.TraceFormat("User {0} has {1} newInstancesAllowing", user, newInstancesAllowing.Count());

            if (newInstancesAllowing.Any() &&
                userEntitlimentsForSameVmBlockingMultiple.Any())
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(
                       ServerEventMajorCode.RvmRegisterManagement,
                       ServerEventMinorCode.RvmRegisterInstanceMGMTNewRestrictionNotMatching,
                       newInstancesAllowing.First().ID.ToString(), newInstancesAllowing.First().Restriction.ID.ToString(), userEntitlimentsForSameVmBlockingMultiple.First().ID.ToString()));
            }
        }

        /// <summary>
        /// Keeps instances whose Mode has neither the Removed nor the Failed bit set. A Mode with
        /// either bit, alone or combined with other flags, is dropped.
        /// </summary>
        private Func<RvmInstance, bool> DontFaultOnFailedAndRemovedStatuses()
        {
            return x => (x.Status.Mode & (RvmInstanceStateFlags.Removed | RvmInstanceStateFlags.Failed)) == 0;
        }

        /// <summary>
        /// Passes at once if the user is listed directly on the entitlement by ID. Otherwise it
        /// computes all of the user's entitlements, including group ones, and passes if this
        /// entitlement's ID is among them. If not, it throws RvmRegisterNotEntitledMGMTFailure. The
        /// group search runs only when the direct check fails.
        /// </summary>
        private void ValidateUserEntitled(ActiveDirectoryEntity activeDirectoryEntity, RvmEntitlement entitlement)
        {
            var users = entitlement.ADEntities;
            // Builds the log text with each entity wrapped in braces, for example {a}{b}.
            string ts = "";
            users.ForEach(x => ts += String.Format("{{{0}}}", x));
            logger.DebugFormat("Entitlement '{0}' users: '{1}'", entitlement.Guid, ts);

            bool entitled = users.Any(x => x.ID == activeDirectoryEntity.ID);
            if (entitled)
            {
                return;
            }

            IList<RvmEntitlement> entitlemntsOfUser = GetUserEntitlemnets(activeDirectoryEntity);
            bool entitledByGroup = entitlemntsOfUser.Any(x => x.ID == entitlement.ID);
            if (entitledByGroup)
            {
                return;
            }

            throw new FaultException<ManagementServerFaultCode>(
                new ManagementServerFaultCode(
                    ServerEventMajorCode.RvmRegisterManagement,
                    ServerEventMinorCode.RvmRegisterNotEntitledMGMTFailure,
                    activeDirectoryEntity.Username, entitlement.Name
                    ));
        }

        public RvmInstance GetInstance(Guid instanceId)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmGetInstanceManagement;
            validate.ValidateGuidIsNotNull(instanceId, majorCode);
            validate.ValidateGuidNotEmpty(instanceId, majorCode);
            return validate.ValidateInstanceExist(instanceId, majorCode);
        }

        /// <summary>
        /// The restriction must exist, because its ID and its settings are read directly to attach
        /// the full USB class table.
        /// </summary>
        public RvmRestriction GetRestriction(Guid id)
        {
            var restriction = storage.RunQuery(s => commonStorageOperations.GetRvmRestriction(s, id));
            restriction.RestrictionSettings.UsbRestrictions = GetPolicyUsbRestrictions(restriction.ID);
            return restriction;
        }

        public IList<RvmUsbRestriction> AddPolicyUsbRestrictions(long restrictionId, IEnumerable<RvmUsbRestriction> policyUsbRestrictions)
        {
            return AddUsbRestrictions<RvmUsbPolicyRestriction>(restrictionId, policyUsbRestrictions);
        }

        public IList<RvmUsbRestriction> AddInstanceUsbRestrictions(long instanceId, IEnumerable<RvmUsbRestriction> instanceUsbRestrictions)
        {
            return AddUsbRestrictions<RvmUsbInstanceRestriction>(instanceId, instanceUsbRestrictions);
        }

        /// <summary>
        /// Converts each incoming rule into T through T's one-argument constructor, found at run
        /// time by Activator, and keeps only allowed or unset ones. It stores them under fkId and
        /// returns the full table read back. A null input returns null without touching storage.
        /// The new() constraint is for GetUsbClasses, which builds blocked entries with the
        /// parameterless constructor.
        /// </summary>
        private IList<RvmUsbRestriction> AddUsbRestrictions<T>(long fkId, IEnumerable<RvmUsbRestriction> policyUsbRestrictions) where T : RvmUsbRestriction, new()
        {
            if (policyUsbRestrictions == null)
            {
                return null;
            }

            // This sequence is lazy; it is enumerated when storage consumes it.
            var allowClassesFiltered = policyUsbRestrictions
                .Select(r => (T)Activator.CreateInstance(typeof(T), r))
                .Where(x => x.Allow == true || x.Allow == null);
            storage.RunUpdate(s => commonStorageOperations.AddUsbRestrictions(s, fkId, allowClassesFiltered));
            return GetUsbRestrictions<T>(fkId).Cast<RvmUsbRestriction>().ToList();
        }

        /// <summary>
        /// Returns the full class table for a restriction. A null ID skips storage and yields every
        /// class blocked. forPolicyDictionary adds the 0x0A entry through AddCdcDataIfNeeded.
        /// </summary>
        public IList<RvmUsbRestriction> GetPolicyUsbRestrictions(long? restrictionId, bool forPolicyDictionary = false)
        {
            var result = GetUsbRestrictions<RvmUsbPolicyRestriction>(restrictionId).Cast<RvmUsbRestriction>().ToList();
            if (forPolicyDictionary)
            {
                AddCdcDataIfNeeded(result);
            }
            return result;
        }

        /// <summary>
        /// The cast to List is valid because InteranlGetInstanceUsbRestrictions builds its result
        /// with ToList.
        /// </summary>
        public IList<RvmUsbRestriction> GetInstanceUsbRestrictions(long? restrictionId, bool forPolicyDictionary = false)
        {
            var result = InteranlGetInstanceUsbRestrictions(restrictionId);
            if (forPolicyDictionary)
            {
                AddCdcDataIfNeeded((List<RvmUsbRestriction>)result);
            }
            return result;
        }

        private IList<RvmUsbRestriction> InteranlGetInstanceUsbRestrictions(long? restrictionId)
        {
            return GetUsbRestrictions<RvmUsbInstanceRestriction>(restrictionId).Cast<RvmUsbRestriction>().ToList();
        }

        /// <summary>
        /// When class 0x02 is present and allowed, appends class 0x0A as allowed. The entry is
        /// added after the sorted table, so it comes last. 0x0A is not one of the classes in
        /// GetUsbClasses' table.
        /// </summary>
        private static void AddCdcDataIfNeeded(List<RvmUsbRestriction> result)
        {
            if (result.Exists(x => x.ClassId == 0x02 && x.ClassId != null && x.Allow != null && x.Allow == true))
            {
                result.Add(new RvmUsbRestriction { ClassId = 0x0A, Allow = true });
            }
        }

        /// <summary>
        /// Merges the stored rules with blocked entries for every table class that isn't stored,
        /// then sorts by ClassId. Example: a stored rule for class 8 only gives 11 entries, with
        /// class 8 allowed and the other ten blocked. A null ID treats the stored set as empty.
        /// </summary>
        private IList<T> GetUsbRestrictions<T>(long? restrictionId) where T : RvmUsbRestriction, new()
        {
            IEnumerable<T> dbUsbRestrictions;
            if (!restrictionId.HasValue)
            {
                dbUsbRestrictions = new List<T>();
            }
            else
            {
                dbUsbRestrictions = storage.RunQuery(s => commonStorageOperations.GetUsbRestrictions<T>(s, restrictionId.Value));
            }

            IEnumerable<T> addedUsbClasses = GetUsbClasses(dbUsbRestrictions);

            return dbUsbRestrictions.Concat(addedUsbClasses).OrderBy(x => x.ClassId).ToList();
        }

        /// <summary>
        /// Marks every stored rule that has a ClassId as allowed and gives it its display name from
        /// the table, changing the stored objects themselves. It then returns a lazy sequence of
        /// new blocked entries for table classes missing from the stored set. A stored ClassId that
        /// isn't a table key throws KeyNotFoundException.
        /// </summary>
        private static IEnumerable<T> GetUsbClasses<T>(IEnumerable<T> dbUsbRestrictions) where T : RvmUsbRestriction, new()
        {
            // The classes reported to callers; each one is either stored as allowed or reported as
            // blocked.
            IDictionary<long, string> fullBlockList = new Dictionary<long, string>
                {
                    {1, RvmStrings.Audio},
                    {2, RvmStrings.CommunicationsAndCdcDevice},
                    {5, RvmStrings.Physical},
                    {6, RvmStrings.Image},
                    {7, RvmStrings.Printer},
                    {8, RvmStrings.MassStorage},
                    {11, RvmStrings.SmartCard},
                    {13, RvmStrings.ContentSecurity},
                    {14, RvmStrings.Video},
                    {0xe0, RvmStrings.WirelessController},
                    {0xef, RvmStrings.Miscellaneous}
                };

            var allwedClasses = dbUsbRestrictions.Where(x => x.ClassId.HasValue);
            // All is used only to run the assignments on each element; the lambda always returns
            // true, so every element is visited.
            allwedClasses.All(x =>
                              {
                                  x.Allow = true;
                                  x.Name = fullBlockList[x.ClassId.Value];
                                  return true;
                              });

            // Lazy: evaluated when the caller concatenates and sorts, scanning the stored rules
            // again for each table key.
            var addedClasses = fullBlockList.Where(x =>
                                                   allwedClasses.All(
                                                       y => y.ClassId != x.Key)).Select(
                                                           x => new T { ClassId = x.Key, Allow = false, Name = x.Value });
            return addedClasses;
        }

        public RvmInstanceView LockoutInstance(Guid instanceId, string user)
        {
            storage.RunQuery(s => commonStorageOperations.LockoutInstance(s, instanceId, user));
            return storage.RunQuery(s => commonStorageOperations.GetRvmInstanceView(s, instanceId));
        }

        public IList<RvmInstanceView> LockoutInstances(IList<long> instancesIds, string user)
        {
            storage.RunQuery(s => commonStorageOperations.LockoutInstances(s, instancesIds, user));
            return storage.RunQuery(s => pagingStorageOperations.GetInstancesView(s, instancesIds)).AsList();
        }

        public IList<RvmInstanceView> ReactivateInstances(IList<long> instancesIds)
        {
            storage.RunQuery(s => commonStorageOperations.ReactivateInstances(s, instancesIds));
            return storage.RunQuery(s => pagingStorageOperations.GetInstancesView(s, instancesIds)).AsList();
        }

        public RvmInstanceView ReactivateInstance(Guid instanceId)
        {
            storage.RunUpdate(s => commonStorageOperations.ReactivateInstance(s, instanceId));
            return storage.RunQuery(s => commonStorageOperations.GetRvmInstanceView(s, instanceId));
        }

        /// <summary>
        /// Loads each requested restriction and drops IDs with no match, so
        /// ValidateRvmRestrictionsExist receives both the requested IDs and the ones found.
        /// Restrictions that are in use block the delete before anything is removed.
        /// </summary>
        public void DeleteRestrictions(IList<Guid> restrictionIds)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmRemoveRestrictionManagement;


            var restrictions = storage.RunQuery(s => restrictionIds
                .Select(identifier => commonStorageOperations.GetRvmRestriction(s, identifier))
                .Where(restriction => restriction != null)
                .ToList());

            validate.ValidateRvmRestrictionsExist(restrictionIds, restrictions, majorCode);
            validate.ValidateRvmRestrictionsNotInUse(restrictions, majorCode);

            storage.RunUpdate(s => commonStorageOperations.DeleteRestrictions(s, restrictionIds));
        }

        /// <summary>
        /// The name check excludes the restriction's own ID. After the update, the USB rules are
        /// replaced from the object storage returned, keeping allowed or unset entries. The full
        /// class table is then read back onto that object.
        /// </summary>
        public RvmRestriction UpdateRestriction(RvmRestriction restriction)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmUpdateRestrictionManagement;

            validate.ValidateRestrictionNameAlreadyExists(restriction.Name, restriction.ID, majorCode);

            restriction = storage.RunUpdate(s => commonStorageOperations.UpdateRestriction(s, restriction));
            storage.RunUpdate(
              s => commonStorageOperations.UpdateUsbRestrictions(s, restriction.ID,
                restriction.UsbRestrictions == null
                  ? null
                  : restriction.UsbRestrictions.Select(x => new RvmUsbPolicyRestriction(x)).Where(
                    x => x.Allow == true || x.Allow == null)));

            restriction.UsbRestrictions =
                GetUsbRestrictions<RvmUsbPolicyRestriction>(restriction.ID).Cast<RvmUsbRestriction>().ToList();
            return restriction;
        }

        /// <summary>
        /// Checks the instance, settles its machine name, and returns either a domain-join blob or
        /// workgroup information. syncLock is taken only when the pattern contains {n}, because
        /// only numbering reads existing names and can pick the same number twice; other patterns
        /// and already-stored names need no lock.
        /// </summary>
        public MembershipInfo InstanceReady(Guid instanceId)
        {
            logger.DebugFormat("===> Starting instance setup, {0}", instanceId);

            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmInstanceReady;

            // Get instance
            validate.ValidateGuidIsNotNull(instanceId, majorCode);
            validate.ValidateGuidNotEmpty(instanceId, majorCode);
            var instance = validate.ValidateInstanceExist(instanceId, majorCode);
            validate.ValidateAccess(instance, majorCode);
            validate.ValidateInstanceNotArchived(instanceId, majorCode);

            // Apply machine name
            validate.ValidateDomainInfoIntegrity(instanceId, majorCode);
            var pattern = instance.Pattern;
            logger.DebugFormat("Machine pattern is {0}", pattern);

            string machineName;
            if (string.IsNullOrEmpty(pattern) || !pattern.Contains(PLACEHOLDER_INCREMENTAL_NUMBER))
            {
                logger.Debug("Machine pattern doesn't require sync");
                machineName = GenerateAndStoreMachineName(instance);
            }
            else
            {
                logger.Debug("Machine pattern requires sync");
                // syncLock is an instance field, so this serializes only calls made on the same
                // RvmApiLogic object.
                lock (syncLock)
                {
                    logger.Debug("Starting sync instance ready");
                    machineName = GenerateAndStoreMachineName(instance);
                    logger.DebugFormat("End sync instance ready, machine name is {0}", instance.MachineName);
                }
            }

            // Do instance ready
            var membershipInfo = DoInstanceReady(instance, machineName);

            // Return membership info
            return membershipInfo;
        }

        /// <summary>
        /// Reuses the instance's stored machine name when it has one, otherwise generates one. The
        /// stored value is upper-cased and saved before returning, so a repeated InstanceReady for
        /// the same instance gets the same name. A null generated name is stored as null.
        /// </summary>
        private string GenerateAndStoreMachineName(RvmInstance instance)
        {
            var machineName = String.IsNullOrEmpty(instance.MachineName) ? GenerateMachineName(instance) : instance.MachineName;
            instance.MachineName = machineName != null ? machineName.ToUpper() : null;

            storage.RunUpdate(s => commonStorageOperations.UpdateInstanceSimple(s, instance));
            return machineName;
        }

        /// <summary>
        /// Works on a descrambled copy of the domain info, so the clear password is never written
        /// back to the instance. Domain members get an offline-join blob; other instances get
        /// workgroup information using DomainName as the workgroup name.
        /// </summary>
        private MembershipInfo DoInstanceReady(RvmInstance instance, string machineName)
        {
            var domainInfo = DescrambleDomainInfo(instance.DomainInfo);
            if (domainInfo.DomainMember)
            {
                var blob = OfflineProvisionMachine(instance, domainInfo, machineName);
                UpdateInstanceDomainJoinBlob(instance.Guid, blob);
                return new MembershipInfo(new DomainJoin(blob));
            }

            return new MembershipInfo(new Workgroup(domainInfo.DomainName, machineName));
        }

        /// <summary>
        /// On Windows 6.2 or later it uses the fuller provisioning call, with certificate
        /// templates, policies, root CA certificates and reuse; otherwise it uses the basic one.
        /// Any exception becomes a FaultException under RvmInstanceReady, with a minor code mapped
        /// from the exception and the exception's message.
        /// </summary>
        private string OfflineProvisionMachine(RvmInstance instance, DomainInfo domainInfo, string machineName)
        {
            try
            {
                if (IsServerSupportNetCreateProvisionPackage())
                {
                    return CreateProvisionPackage(instance, domainInfo, machineName);
                }
                return offlineDomainJoin.Provision(domainInfo.DomainName, machineName, domainInfo.OU);
            }
            catch (Exception e)
            {
                logger.Error("Failed to call djoin", e);
                var minor = OfflineDomainJoin.GetExceptionToMinorCode(e);
                // The generic invalid-domain code from the Win32 mapping is replaced by the
                // RVM-specific one.
                if (minor == ServerEventMinorCode.Win32OfflineDjoinInvalidDomainName)
                {
                    minor = ServerEventMinorCode.RvmServerErrorInvalidDomainName;
                }
                throw new FaultException<ManagementServerFaultCode>(
                    new ManagementServerFaultCode(ServerEventMajorCode.RvmInstanceReady,
                                                   minor, e.Message));
            }
        }

        /// <summary>
        /// Keeps only the first template from the semicolon-separated list; for example, "A; B"
        /// passes just A. Empty strings become null arrays.
        /// </summary>
        private string CreateProvisionPackage(RvmInstance instance, DomainInfo domainInfo, string machineName)
        {
            var reuse = instance.Reuse;
            var rootCaCerts = instance.RootCaCerts;
            var certTemplates = Split(instance.CertTemplate);
            if (certTemplates != null)
            {
                certTemplates = new[] { certTemplates[0] };
            }
            var policyNames = Split(instance.PolicyNames);
            var ou = domainInfo.OU;
            var domain = domainInfo.DomainName;
            return offlineDomainJoin.Provision(domain, machineName, ou, certTemplates, policyNames, rootCaCerts, reuse);
        }

        /// <summary>
        /// Splits on semicolons and trims whitespace around them, so "x ; y;z" gives x, y and z.
        /// Null or empty input gives null rather than an empty array. Whitespace at the very start
        /// or end of the whole string is kept.
        /// </summary>
        private static string[] Split(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }
            return Regex.Split(str, @"\s*;\s*");
        }

        public static string[] Pattern { get; set; }

        /// <summary>
        /// Compares Environment.OSVersion with 6.2: version 6.1 gives false, and 6.2 or 6.3 give
        /// true.
        /// </summary>
        private static bool IsServerSupportNetCreateProvisionPackage()
        {
            var os = Environment.OSVersion;
            var osVerion = os.Version;
            return osVerion.CompareTo(Version.Parse("6.2")) >= 0;
        }

        /// <summary>
        /// Returns null when the source VM has no DeviceId; otherwise validates the layers against
        /// the container for that device.
        /// </summary>
        public AssignmentCompatibilityValidationResult ValidateLayersAssignmentToEntitlement(Guid sourceVmId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmValidateLayersAssignmentToEntitlement;
            var deviceId = validate.ValidateSourceVmExists(sourceVmId, majorCode).DeviceId;
            if (deviceId != null)
            {
                return validation.ValidateLayersAssignmentToEntitlement(new ContainerId(deviceId.Value), biIdentifier, layerIdentifiers);
            }

            return null;
        }

        public AssignmentCompatibilityValidationResult ValidateDomainInfoForEntitlement(DomainInfo domainInfo)
        {
            return validation.ValidateDomainInfoForEntitlement(domainInfo);
        }


        public IList<Certificate> ImportCertificate(byte[] certificateFile)
        {
            return certificateStore.AddCertificates(certificateFile);
        }

        public IList<Certificate> GetAllCertificates()
        {
            return certificateStore.GetAllCertificates();
        }

        public IList<Certificate> GetCertificates(IList<long> certificateIds)
        {
            return certificateStore.GetCertificates(certificateIds);
        }

        public void DeleteCertificates(IList<long> certificateIds)
        {
            const ServerEventMajorCode serverEventMajorCode = ServerEventMajorCode.DeleteCertificates;
            validate.ValidateAllCertificatesExists(certificateIds, serverEventMajorCode);
            certificateStore.DeleteCertificates(certificateIds);
        }

        public void ValidateLdapPathExists(string ldapPath, ServerEventMajorCode serverEventMajorCode)
        {
            validate.ValidateLdapPathExists(ldapPath, serverEventMajorCode);
        }

        public void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info)
        {
            storage.RunUpdate(s => commonStorageOperations.AddCeipRecord(s, featureName, entityId, info));
        }

        /// <summary>
        /// Materializes the OUs once, so the trace log and the return value share one enumeration.
        /// Any failure is logged and an empty array is returned.
        /// </summary>
        public IEnumerable<string> GetAllOus()
        {
            try
            {
                var ous = NewActiveDirectoryCache.GetAllOus();
                var ousArray = ous as string[] ?? ous.ToArray();
                if (logger.isTraceEnabled)
                {
                    logger.TraceFormat("All OUs: [{0}]", string.Join(", ", ousArray));
                }
                return ousArray;
            }
            catch (Exception e)
            {
                logger.Warn("Failed to find all OUs. Returning empty list", e);
            }
            return new string[] { };
        }

        /// <summary>
        /// Derives a domain name from the OU's DC parts and validates it as a domain-member setup
        /// with empty credentials. Only when that is valid is the OU stored as
        /// activeDirectorySyncOu and a refresh broadcast. Example: OU=Sales,DC=corp,DC=example
        /// gives corp.example. A null or empty OU skips validation and goes on with a new result
        /// object.
        /// </summary>
        public AssignmentCompatibilityValidationResult UpdateOu(string ou)
        {
            AssignmentCompatibilityValidationResult result;
            if (!string.IsNullOrEmpty(ou))
            {
                // Matching is case-insensitive, and each value stops at the next comma.
                var regex = new Regex("dc=([^,]+)", RegexOptions.IgnoreCase);
                var matches = regex.Matches(ou);
                var domain = string.Join(".", matches.Cast<Match>().Select(match => match.Groups[1].Value).ToArray());
                result = ValidateDomainInfoForEntitlement(new DomainInfo
                {
                    DomainName = domain,
                    OU = ou,
                    Password = String.Empty,
                    User = String.Empty,
                    DomainMember = true,
                    MachineName = String.Empty
                });
            }
            else
            {
                result = new AssignmentCompatibilityValidationResult();
            }

            if (!result.IsValid())
            {
                return result;
            }

            // The refresh broadcast follows the write, so servers that refresh see the new OU.
            storage.RunUpdate(s => commonStorageOperations.SetConfigParam(s, "activeDirectorySyncOu", ou));
            ManagementEnvironment.CreateServerRefresher().BroadcastRefreshMessage();

            return result;
        }

        public string GetOu()
        {
            return ActiveDirectoryCachingThread.GetInstance(null).Ou;
        }

        /// <summary>
        /// All GUIDs are validated before the single policy change, and the views are read back
        /// afterwards.
        /// </summary>
        public IList<RvmInstanceView> ChangePolicy(Guid policyGuid, IList<Guid> guids)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RvmUpdateInstanceManagement;

            validate.ValidateInstancesExist(guids, majorCode);

            storage.RunUpdate(s => commonStorageOperations.ChangePolicy(s, policyGuid, guids));

            return storage.RunQuery(s => commonStorageOperations.GetRvmMultipleInstancesView(s, guids));
        }

        /// <summary>
        /// Keeps the part after the first backslash, so DOMAIN\name gives name. With no backslash,
        /// IndexOf returns -1 and the whole string is kept. A null argument throws.
        /// </summary>
        private static string StripDomainFromUserName(string userName)
        {
            return userName.Substring(userName.IndexOf('\\') + 1);
        }

        /// <summary>
        /// Finds entitlements granted through the user's group memberships. The user is located in
        /// the domain by GUID, and its tokenGroups attribute is loaded with RefreshCache because
        /// that attribute is built on request. Each SID in it is looked up in the stored group map,
        /// which is limited to one source VM when vm is given. A missing user, or an object that
        /// isn't a DirectoryEntry, gives an empty list and a warning.
        /// </summary>
        private IEnumerable<RvmEntitlement> GetUserGroupsEntitlements(RvmSourceVm vm, ActiveDirectoryEntity user)
        {
            var entitlements = new List<RvmEntitlement>();
            using (var ctx = new PrincipalContext(ContextType.Domain, user.DomainName))
            {
                using (var foundUser = UserPrincipal.FindByIdentity(ctx, IdentityType.Guid, user.Guid.ToString()))
                {
                    if (foundUser == null)
                    {
                        logger.WarnFormat("Failed to find user {0} (Guid {1}) groups", user.Username, user.Guid);
                        return entitlements;
                    }
                    var directoryEntry = foundUser.GetUnderlyingObject() as DirectoryEntry;
                    if (directoryEntry == null)
                    {
                        logger.WarnFormat("User {0} (Guid {1}) found but its underlying object type is not {2} but {3}", user.Username, user.Guid, typeof(DirectoryEntry), foundUser.GetUnderlyingObjectType());
                        return entitlements;
                    }

                    directoryEntry.RefreshCache(new[] { "tokenGroups" });
                    // One query loads the map from group SID string to entitlement IDs, and it is
                    // reused for every SID below.
                    var dict = storage.RunQuery(s => commonStorageOperations.GetGroupsEntitlements(s, vm == null ? (long?)null : vm.ID));
                    var tmpDict = new Dictionary<long, RvmEntitlement>();
                    // Each tokenGroups value is a binary SID read from offset 0. A failure for one
                    // group is logged, and the remaining groups are still searched.
                    foreach (byte[] resultBytes in directoryEntry.Properties["tokenGroups"])
                    {
                        var mySID = new SecurityIdentifier(resultBytes, 0);
                        try
                        {
                            SearchEntitlementsForGroup(mySID, dict, tmpDict);
                        }
                        catch (Exception e)
                        {
                            logger.Error("Failed to search entitlements for group " + mySID, e);
                        }
                    }

                    entitlements.AddRange(tmpDict.Values);
                }
            }

            logger.TraceFormat("User {0} has {1} group entitlments", user, entitlements.Count);
            return entitlements;
        }

        /// <summary>
        /// Looks up the SID's string form in the map and loads the matching entitlements in one
        /// query, clearing their policy and layers. Each one is added to tmpDict unless an
        /// entitlement with that ID already came from an earlier group.
        /// </summary>
        private void SearchEntitlementsForGroup(IdentityReference mySID, IDictionary<string, IList<long>> dict, IDictionary<long, RvmEntitlement> tmpDict)
        {
            var mySidValue = mySID.Value;
            if (logger.isTraceEnabled)
            {
                logger.TraceFormat("Start searching entitlements for group {0}", mySidValue);
            }
            IList<long> entitlementIds;
            if (!dict.TryGetValue(mySidValue, out entitlementIds))
            {
                if (logger.isTraceEnabled)
                {
                    logger.TraceFormat("No entitlements found for group {0}", mySidValue);
                }
                return;
            }
            if (logger.isTraceEnabled)
            {
                logger.TraceFormat("{0} entitlements were found for group {1}", entitlementIds.Count, mySidValue);
            }
            var entitlements = storage.RunQuery(s => commonStorageOperations.GetRvmEntitlements(s, entitlementIds));
            entitlements = ResetRvmEntitlements(entitlements);

            foreach (var entitlement in entitlements)
            {
                if (!tmpDict.ContainsKey(entitlement.ID))
                {
                    tmpDict[entitlement.ID] = entitlement;
                }
            }
        }

        #region Data Scramble

        /// <summary>
        /// Returns a new DomainInfo with the password scrambled and every other field copied; the
        /// argument itself is not changed. Null info, or info with a null password, is returned as
        /// the same object.
        /// </summary>
        private static DomainInfo ScrambleDomainInfo(DomainInfo info)
        {
            if ((info == null) || (info.Password == null))
            {
                return info;
            }

            String clearTextPassword = info.Password;
            IScrambler scrambler = new Scrambler();
            String scrambledPassword = scrambler.Scramble(clearTextPassword);
            DomainInfo scrambledInfo = new DomainInfo() { DomainName = info.DomainName, MachineName = info.MachineName, DomainMember = info.DomainMember, User = info.User, Password = scrambledPassword, OU = info.OU };

            return scrambledInfo;
        }

        /// <summary>
        /// Reverses ScrambleDomainInfo and also returns a copy. info must be non-null.
        /// </summary>
        private static DomainInfo DescrambleDomainInfo(DomainInfo info)
        {
            String scrambledPassword = info.Password;
            IScrambler scrambler = new Scrambler();
            String clearTextPassword = scrambler.Descramble(scrambledPassword);
            DomainInfo clearTextInfo = new DomainInfo() { DomainName = info.DomainName, MachineName = info.MachineName, DomainMember = info.DomainMember, User = info.User, Password = clearTextPassword, OU = info.OU };

            return clearTextInfo;
        }

        /// <summary>
        /// Decides whether incoming domain info still needs scrambling. A password equal to the
        /// stored one, which is already scrambled, means the stored value was sent back, so the
        /// info is kept as it is. Any other password, including null, goes through
        /// ScrambleDomainInfo. Example: stored s1 and incoming s1 are kept; incoming pw is
        /// scrambled. A null new value gives null.
        /// </summary>
        private static DomainInfo GetUpdatedDomainInfo(DomainInfo oldInfo, DomainInfo newInfo)
        {
            DomainInfo updatedInfo = null;

            if (newInfo != null)
            {
                if ((newInfo.Password != null) &&
                    (oldInfo != null) && (oldInfo.Password != null) &&
                    newInfo.Password.Equals(oldInfo.Password))
                {
                        updatedInfo = newInfo;
                 }
                 else
                 {
                        updatedInfo = ScrambleDomainInfo(newInfo);
                 }
            }

            return updatedInfo;
        }

        #endregion Data Scramble

        /// <summary>
        /// Returns null when there is no pattern or no user name. With {n}, the user name is
        /// trimmed to the budget left by the fixed text and numbering is delegated; without {n},
        /// only {username} is substituted. Example: pattern PC-{username}-{n} has fixed text PC--,
        /// which counts 4, leaving 11.
        /// </summary>
        private string GenerateMachineName(RvmInstance instance)
        {
            // validate
            if (string.IsNullOrEmpty(instance.Pattern) || instance.User == null || string.IsNullOrEmpty(instance.User.Username))
            {
                return null;
            }

            var pattern = instance.Pattern;
            // The pattern with both placeholders removed is the fixed text, and its size sets the
            // budget.
            var cleanMachineName = SetMachineNameParameters(instance.Pattern, string.Empty, string.Empty);
            var leftoverCharacterCount = LeftoverCharacterCount(cleanMachineName);

            if (pattern.Contains(PLACEHOLDER_INCREMENTAL_NUMBER))
            {
                logger.DebugFormat("Machine name pattern has inc number");

                var userName = string.Empty;
                if (pattern.Contains(PLACEHOLDER_USER_NAME))
                {
                    logger.DebugFormat("Machine name pattern has also user name");
                    userName = GenerateUserName(instance.User.Username, leftoverCharacterCount);
                }

                return GenerateIncrementalNumberMachineName(GetMatchingMachineNames, instance.Pattern, userName, leftoverCharacterCount);
            }
            else
            {
                //Generate a machine name
                if (pattern.Contains(PLACEHOLDER_USER_NAME))
                {
                    var userName = GenerateUserName(instance.User.Username, leftoverCharacterCount);
                    pattern = SetMachineNameParameters(pattern, string.Empty, userName);
                }

                return pattern;
            }
        }

        /// <summary>
        /// 15 minus the counted bytes of the fixed text. The result goes negative when the fixed
        /// text counts more than 15.
        /// </summary>
        public static int LeftoverCharacterCount(string cleanMachineName)
        {
            var cleanMachineNameLength = GetByteCount(cleanMachineName);
            return MAX_MACHINE_NAME_LENGTH - cleanMachineNameLength;
        }

        /// <summary>
        /// Replaces every occurrence of each placeholder.
        /// </summary>
        private static string SetMachineNameParameters(string pattern, string incrementalNumber, string userName)
        {
            return pattern.Replace(PLACEHOLDER_INCREMENTAL_NUMBER, incrementalNumber).Replace(
                PLACEHOLDER_USER_NAME, userName);
        }

        /// <summary>
        /// Tries the full user name first. Existing names that match the pattern with * in place of
        /// the number are looked up, and the next free number is taken. If the name counts more
        /// than 15, the last user-name character is dropped and the loop retries with the number
        /// carried forward. Example: user JOHNSMITHX with PC-JOHNSMITHX-9 existing gives 10 and 16
        /// bytes; the retry with JOHNSMITH and at least 10 yields PC-JOHNSMITH-10.
        /// </summary>
        public static string GenerateIncrementalNumberMachineName(
            Func<string, IEnumerable<string>> getMatchingMachineNamesFunc, string pattern, string userName, int leftoverCharacterCount, int expectedNumber = 1)
        {
            while (!string.IsNullOrEmpty(userName))
            {
                // The filter is upper-cased for the lookup, while the returned name keeps the
                // pattern's own case.
                var machineNameFilter = SetMachineNameParameters(pattern, "*", userName).ToUpperInvariant();
                var machineNamesMatchingFilter = getMatchingMachineNamesFunc(machineNameFilter);
                var incrementalNumber = GetNextIncrementalNumber(machineNameFilter, machineNamesMatchingFilter, expectedNumber);
                var incrementalNumberString = incrementalNumber.ToString(CultureInfo.InvariantCulture);
                var calculatedMachineName = SetMachineNameParameters(pattern, incrementalNumberString, userName);

                if (GetByteCount(calculatedMachineName) <= MAX_MACHINE_NAME_LENGTH)
                {
                    return calculatedMachineName;
                }

                // Here we have too much user names. Take one less. Please note that in this case expectedNumber may be higher then 1
                userName = userName.Substring(0, userName.Length - 1);
                expectedNumber = incrementalNumber;
            }

            // Here userName was emptied
            var machineNameFilterWithoutUserName = SetMachineNameParameters(pattern, "*", string.Empty).ToUpperInvariant();
            var machineNamesMatchingPattern = getMatchingMachineNamesFunc(machineNameFilterWithoutUserName);
            var incrementalNumberWithoutUserName = GetNextIncrementalNumber(machineNameFilterWithoutUserName, machineNamesMatchingPattern, expectedNumber);
            var incrementalNumberWithoutUserNameString = incrementalNumberWithoutUserName.ToString(CultureInfo.InvariantCulture);

            // With no user name left, the number string is cut to the leftover budget; for
            // example, a budget of 2 and number 123 gives 12.
            incrementalNumberWithoutUserNameString = incrementalNumberWithoutUserNameString.Substring(0,
                                                                                                      Math.Min(incrementalNumberWithoutUserNameString.Length, leftoverCharacterCount));

            return SetMachineNameParameters(pattern, incrementalNumberWithoutUserNameString, string.Empty);
        }

        /// <summary>
        /// Turns the filter into an anchored, case-insensitive regex with * as a digit group,
        /// collects the digits from matching names, and returns the next number that is not below
        /// expectedNumber. Example: filter PC-A-* with names PC-A-3, pc-a-7 and PC-A-X gives 8,
        /// because PC-A-X doesn't match.
        /// </summary>
        public static int GetNextIncrementalNumber(string filter, IEnumerable<string> matchingMachineNames, int expectedNumber)
        {
            // Regex.Escape turns * into \*, which is then replaced, so every other character of
            // the filter matches literally.
            string regexPattern = string.Format(@"^{0}$", Regex.Escape(filter).Replace(@"\*", @"(\d+)"));
            var parsedNumbers =
                matchingMachineNames.
                Select(x => Regex.Match(x, regexPattern.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase)).
                Where(x => x.Success).
                Select(x => x.Groups[1].Value);

            return NextNumber(parsedNumbers, expectedNumber);
        }

        /// <summary>
        /// Returns one more than the largest parsed value but at least minNumber, by adding
        /// minNumber - 1 as a floor. Strings that fail to parse, such as digits too large for int,
        /// count as 0. Examples: ["3","7"] with 1 gives 8; an empty sequence with 1 gives 1; ["2"]
        /// with 10 gives 10.
        /// </summary>
        public static int NextNumber(IEnumerable<string> numericStrings, int minNumber)
        {
            int number;
            var numbers = numericStrings.Select(str => int.TryParse(str, out number) ? number : 0).ToList();

            numbers.Add(minNumber - 1);

            return numbers.Max(i => i) + 1;
        }

        /// <summary>
        /// Combines names from the Active Directory cache with names in the database into one set;
        /// for the database query, * becomes the SQL LIKE wildcard %. On any failure it logs and
        /// returns an empty sequence, so numbering then starts from expectedNumber.
        /// </summary>
        private IEnumerable<string> GetMatchingMachineNames(string filter)
        {
            try
            {
                var instances = NewActiveDirectoryCache.GetMatchingMachines(filter);
                var rvmInstances = storage.RunQuery(s => commonStorageOperations.GetMachineNames(s, filter.Replace('*', '%')));
                var hashSet = new HashSet<string>(instances);
                hashSet.UnionWith(rvmInstances);
                return hashSet;
            }
            catch (Exception e)
            {
                logger.Warn(string.Format("Failed to get matching machine names for pattern {0}", filter), e);
            }
            return new string[] { };
        }

        /// <summary>
        /// Spaces become hyphens and dots are removed, then characters are dropped from the end
        /// until the counted size fits. Example: john.smith jr becomes johnsmith-jr (12), and with
        /// 11 left it becomes johnsmith-j. A budget of zero or less returns an empty string.
        /// </summary>
        public static string GenerateUserName(string userName, int leftoverCharacterCount)
        {
            var validUserName = userName.Replace(' ', '-').Replace(".", string.Empty);

            while (!string.IsNullOrEmpty(validUserName))
            {
                var userNameByteCount = GetByteCount(validUserName);
                if (userNameByteCount <= leftoverCharacterCount)
                {
                    return validUserName;
                }
                else
                {
                    validUserName = validUserName.Substring(0, validUserName.Length - 1);
                }
            }

            return validUserName;
        }

        /// <summary>
        /// Counts the non-zero bytes of the UTF-16 encoding. An ASCII character gives one non-zero
        /// and one zero byte, so ABC counts 3; a character whose code unit has both bytes non-zero
        /// counts 2.
        /// </summary>
        public static int GetByteCount(string str)
        {
            var encodingBytes = Encoding.Unicode.GetBytes(str);
            return encodingBytes.Count(x => x > 0);
        }
    }
}
