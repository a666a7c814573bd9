namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System.Collections.Generic;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Entities;

    /// <summary>
    /// The admin API's edits of collections, roles, groups, events and policies: checked by the
    /// simple validations where they name the case, then written in one update.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        public CollectionId AddCollection(string name, string description, FilterExpression filter) {
            validate.CollectionNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.ADD_COLLECTION_FAILED);
            validate.CollectionDoesntExist(name, ServerEventMajorCode.ADD_COLLECTION_FAILED);
            return storage.RunUpdate(s => managementStorageOperations.AddCollection(s, name, description, filter));
        }

        public void UpdateCollectionInfo(CollectionId id, string name, string description, FilterExpression filterExpression) {
            validate.CollectionNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.EDIT_COLLECTION_FAILED);
            validate.CollectionNameAvailable(id, name, ServerEventMajorCode.EDIT_COLLECTION_FAILED);
            storage.RunUpdate(s => managementStorageOperations.UpdateCollectionInfo(s, id, name, description, filterExpression));
        }

        public bool RemoveCollection(CollectionId collectionId) {
            storage.RunUpdate(s => {
                var collection = managementStorageOperations.GetCollection(s, collectionId);
                validate.CollectionExists(collectionId, collection, ServerEventMajorCode.REMOVE_COLLECTION_FAILED);
                managementStorageOperations.RemoveCollection(s, collection);
            });
            return true;
        }

        public void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvdIds) {
            storage.RunUpdate(s => {
                var collection = managementStorageOperations.GetCollection(s, collectionId);
                validate.CollectionExists(collectionId, collection, ServerEventMajorCode.ADD_CVDCOLLECTION_FAILED);
                managementStorageOperations.AddCvdsToCollection(s, collection, managementStorageOperations.GetCvds(s, pvdIds));
            });
        }

        public void RemoveCvdsFromCollection(CollectionId collectionId, IList<PvdId> pvdIds) {
            storage.RunUpdate(s => {
                var collection = managementStorageOperations.GetCollection(s, collectionId);
                validate.CollectionExists(collectionId, collection, ServerEventMajorCode.REMOVE_CVDCOLLECTION_FAILED);
                IList<Pvd> missing;
                managementStorageOperations.RemoveCvdFromCollection(s, collection, managementStorageOperations.GetCvds(s, pvdIds), out missing);
            });
        }

        public RoleId AddRole(string name, string description) {
            validate.RoleNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.ADD_ROLE_FAILED);
            return permissionsStore.AddRole(name, description);
        }

        public bool RemoveRole(RoleId roleId) {
            permissionsStore.RemoveRole(validate.RoleExists(roleId, ServerEventMajorCode.REMOVE_ROLE_FAILED), authenticator);
            return true;
        }

        public void UpdateRoleInfo(RoleId roleId, string name, string description) {
            validate.RoleNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.EDIT_ROLE_FAILED);
            permissionsStore.UpdateRoleInfo(validate.RoleExists(roleId, ServerEventMajorCode.EDIT_ROLE_FAILED), name, description);
        }

        public bool SetRolePermissions(RoleId roleId, PermissionsListInfo permissions) {
            permissionsStore.SetRolePermissions(validate.RoleExists(roleId, ServerEventMajorCode.EDIT_ROLE_FAILED), permissions, authenticator);
            return true;
        }

        public GroupId AddGroup(string name, RoleId roleId) {
            validate.RoleExists(roleId, ServerEventMajorCode.ADD_GROUP_FAILED);
            return storage.RunUpdate(s => managementStorageOperations.AddGroup(s, new DomainGroup { Name = name, RoleId = roleId }));
        }

        public bool RemoveGroups(IList<GroupId> groupIds) {
            return storage.RunUpdate(s => managementStorageOperations.RemoveGroup(s, groupIds));
        }

        public void AckEvents(IList<EventId> ids, bool ack) {
            storage.RunUpdate(s => managementStorageOperations.AckEvents(s, ids, ack));
        }

        public void DeleteEvents(IList<EventId> ids) {
            storage.RunUpdate(s => managementStorageOperations.RemoveEvents(s, ids));
        }

        public void DeleteEventsByFilter(FilterExpression filters) {
            storage.RunUpdate(s => managementStorageOperations.RemoveEvents(s, filters));
        }

        public void RemovePolicies(IList<PolicyIdentifier> policyIdentifiers) {
            policiesStore.RemovePolicies(policyIdentifiers);
        }

        public BiRules GetBiRulesContent(BIRulesId biRulesId) {
            return policiesStore.GetBiRulesContent(biRulesId);
        }
    }
}
