namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// The collection forms of the CVD validations: each runs the CVD validation over the CVDs
    /// of the collections, and names the CVDs that passed it.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        public CollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(IList<CollectionId> collectionIds) {
            return ValidateCollectionCvds(collectionIds, ValidateSetDriverLibrary);
        }

        public CollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(IList<CollectionId> collectionIds) {
            return ValidateCollectionCvds(collectionIds, ValidateBiEnforcement);
        }

        public CollectionsAssignmentValidationResut ValidateCollectionBiAssignment(IList<CollectionId> collectionIds, ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly) {
            return ValidateCollectionCvds(collectionIds,
                cvdIds => ValidateLayersAssignment(cvdIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly));
        }

        public CollectionsAssignmentValidationResut ValidateCollectionMigration(IList<CollectionId> collectionIds, DomainInfo domainInfo,
            ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers) {
            return ValidateCollectionCvds(collectionIds,
                cvdIds => ValidateMigration(cvdIds.Select(id => new CvdIdDomainInfoPair { PvdId = id, DomainInfo = domainInfo }).ToList(),
                    biIdentifier, appLayerIdentifiers));
        }

        private CollectionsAssignmentValidationResut ValidateCollectionCvds(IList<CollectionId> collectionIds,
            Func<IList<PvdId>, IList<AssignmentCompatibilityValidationResult>> validateCvds) {
            IList<Pvd> cvds = storage.RunQuery(s => collectionStorageOperations.GetCollectionCvds(s, collectionIds));
            var results = validateCvds(cvds.Select(cvd => cvd.PvdId).ToList());
            var failed = new HashSet<long>(results.Where(result => !result.IsValid()).Select(result => result.ElementId));
            return new CollectionsAssignmentValidationResut {
                ValidationResults = results,
                CvdsPassedValidation = cvds.Where(cvd => !failed.Contains(cvd.PvdId.Id))
                    .Select(cvd => new MiniCvdInfo { CvdId = cvd.PvdId, Name = cvd.Name, Username = cvd.LastUser }).ToList()
            };
        }
    }
}
