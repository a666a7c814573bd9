/*
 * Resolves the image identifiers named in a ProgramListDataToFetch into BaseImage objects and
 * writes them onto each report item. Layers tied to the requested CVDs come from common storage in
 * one query. Every other identifier is looked up in management storage, and both results are
 * merged into one map keyed by identifier. Each item at index i is then filled either from the
 * relations of the CVD at the same index, split into enforced and pending layers, or from LayerIds
 * at that index. So the CvdIds or LayerIds list must line up with ObjectsToProcess.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public class LayerFetcher : DataFetcherBase
    {
        private readonly ISession session;
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly IManagementStorageOperations managementStorageOperations;

        public LayerFetcher(ISession session)
        {
            this.session = session;
            commonStorageOperations = ManagementEnvironment.GetCommonStorageOperations();
            managementStorageOperations = ManagementEnvironment.GetManagementStorageOperations();
        }

        /// <summary>
        /// Collects every identifier that must be resolved, skipping null lists and null entries;
        /// Distinct keeps one of each, so added apps [A,B], LayerIds [B] and base image C give
        /// [A,B,C].
        /// </summary>
        private IList<ImageIdentifier> BuildLayerIdsList(ProgramListDataToFetch dataToFetch)
        {
            var layerIdentifiers = new List<ImageIdentifier>();

            if (dataToFetch.AddedAppLayers != null)
            {
                layerIdentifiers.AddRange(dataToFetch.AddedAppLayers);
            }

            if (dataToFetch.RemovedAppLayers != null)
            {
                layerIdentifiers.AddRange(dataToFetch.RemovedAppLayers);
            }

            if (dataToFetch.LayerIds != null)
            {
                layerIdentifiers.AddRange(dataToFetch.LayerIds);
            }

            if (dataToFetch.BiIdentifier != null)
            {
                layerIdentifiers.Add(dataToFetch.BiIdentifier);
            }

            return layerIdentifiers.Where(x => x != null).Distinct().ToList();
        }

        /// <summary>
        /// Maps identifiers to images in input order and keeps repeats; a null list yields an empty
        /// list rather than null.
        /// </summary>
        private IList<BaseImage> BuildBaseImageList(IEnumerable<ImageIdentifier> identifierList, IDictionary<ImageIdentifier, BaseImage> hashedMap)
        {
            IList<BaseImage> retVal = new List<BaseImage>();

            if (identifierList != null)
            {
                retVal = identifierList.Select(appLayerIdentifier => hashedMap[appLayerIdentifier]).ToList();
            }

            return retVal;
        }

        protected override void InternalFetch(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data)
        {
            var cvdListAssigned = dataToFetch.CvdIds != null && dataToFetch.CvdIds.Any();
            var splitAppList = dataToFetch.ContainerIds != null && dataToFetch.ContainerIds.Any();

            IList<CvdBaseImageRelation> cvdToLayers = new List<CvdBaseImageRelation>();

            if (cvdListAssigned)
            {
                // Null CVD entries are left out of the query, which loads the layer relations of
                // all these CVDs at once.
                var cvdIds = dataToFetch.CvdIds.Where(x => x != null).Select(x => x.Id).ToList();
                cvdToLayers = commonStorageOperations.GetAppLayersRelationsForCvds(session, cvdIds);
            }

            var layerIdentifiers = BuildLayerIdsList(dataToFetch);
            // Identifiers already loaded through CVD relations are removed, so management storage
            // is asked only for the rest.
            var identifiersToQuery = layerIdentifiers.Except(cvdToLayers.Select(x => x.Layer.GetImageIdentifier())).ToList();

            IList<BaseImage> fetchedLayers = new List<BaseImage>();

            if (identifiersToQuery.Any())
            {
                fetchedLayers = managementStorageOperations.GetBaseImagesByImageIdentifiers(session, identifiersToQuery);
            }

            // The map covers both sources, so the lookups below can find identifiers loaded either
            // way.
            var hashedMap = HashValues(fetchedLayers.Union(cvdToLayers.Select(x => x.Layer)).ToList(), layer => layer.GetImageIdentifier());

            var addedApps = BuildBaseImageList(dataToFetch.AddedAppLayers, hashedMap);
            var removedApps = BuildBaseImageList(dataToFetch.RemovedAppLayers, hashedMap);
            var targetBi = dataToFetch.BiIdentifier != null ? hashedMap[dataToFetch.BiIdentifier] : null;

            for (var i = 0; i < data.ObjectsToProcess.Count; i++)
            {
                if (cvdListAssigned)
                {
                    // Enforced relations of this item's CVD are its current layers and Pending
                    // ones the layers it should get; CvdAssignmentData combines them with the
                    // requested base image and the added and removed apps to give the desired and
                    // actual base images and the desired layers.
                    var actualLayers = cvdToLayers.Where(x => x.CvdId == dataToFetch.CvdIds[i].Id && x.LayerStatus == LayerStatus.Enforced).Select(relation => relation.Layer).ToList();
                    var desiredLayers = cvdToLayers.Where(x => x.CvdId == dataToFetch.CvdIds[i].Id && x.LayerStatus == LayerStatus.Pending).Select(relation => relation.Layer).ToList();
                    var cvdAssignmentData = new CvdAssignmentData(data.ObjectsToProcess[i].Cvd, actualLayers, desiredLayers, targetBi, addedApps, removedApps);

                    data.ObjectsToProcess[i].DesiredBi = cvdAssignmentData.DesiredBaseImage;

                    data.ObjectsToProcess[i].ActualLayers = actualLayers;
                    data.ObjectsToProcess[i].ActualBi = cvdAssignmentData.ActualBaseImage;

                    data.ObjectsToProcess[i].DesiredLayers = cvdAssignmentData.DesiredLayers;
                }
                else
                {
                    // When container ids are present, no single layer applies; otherwise the
                    // item's layer is the LayerIds entry at the same index.
                    data.ObjectsToProcess[i].Layer = splitAppList ? null : hashedMap[dataToFetch.LayerIds[i]];
                    data.ObjectsToProcess[i].DesiredBi = targetBi;
                    data.ObjectsToProcess[i].ActualLayers = new List<BaseImage>();
                    data.ObjectsToProcess[i].DesiredLayers = dataToFetch.AddedAppLayers != null ?  addedApps : new List<BaseImage>();
                }
            }

            data.TargetBi = targetBi;

            data.AddedAppLayers = addedApps;
            data.RemovedAppLayers = removedApps;
        }
    }
}
