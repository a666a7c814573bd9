/*
 * Resolves the base image and app layer identifiers named in each validation request to stored
 * base images and marks the ones that cannot be found. It then builds each entry's assignment data
 * from the requested changes and the Cvd's current layer relations. All identifiers go to the
 * database in one query, and the results are hashed by identifier for the per-entry loop. Request
 * and output entries are paired by index, so the two lists must line up.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
	public class ValidationLayerDataFetcher : MappedDataFetcher
	{
		private readonly NHibernate.ISession session;
		private readonly bool ignorePreviousState;
		private readonly IManagementStorageOperations managementStorageOperations;
		private readonly ICommonStorageOperations commonStorageOperations;

		public ValidationLayerDataFetcher(NHibernate.ISession session, bool ignorePreviousState)
		{
			this.session = session;
			this.ignorePreviousState = ignorePreviousState;
			this.managementStorageOperations = ManagementEnvironment.GetManagementStorageOperations();
			this.commonStorageOperations = ManagementEnvironment.GetCommonStorageOperations();
		}

		protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
		{

			// One distinct list across all entries lets a single query serve every entry.
			var imageIds = dataToFetch.Info.Where(x => x.BaseImageIdentifier != null).Select(x => x.BaseImageIdentifier)
				.Union(dataToFetch.Info.Where(x => x.AddedAppLayersIdentifiers != null).SelectMany(x => x.AddedAppLayersIdentifiers))
				.Union(dataToFetch.Info.Where(x => x.RemovedAppLayersIdentifiers != null).SelectMany(x => x.RemovedAppLayersIdentifiers)).Distinct().ToList();

			IList<BaseImage> layers = managementStorageOperations.GetBaseImagesByImageIdentifiers(session, imageIds);

			var layersByIdentifiers = HashValues(layers, (layer) => layer.GetImageIdentifier());

			// Entries without a CvdId are skipped here and later get empty actual and pending
			// layer lists.
			var cvdIds = dataToFetch.Info.Where(x => x.CvdId != null).Select(x => x.CvdId.Id).ToList();

			// Fetch app layer relations for all requested cvds
			IList<CvdBaseImageRelation> relations = this.ignorePreviousState ? new List<CvdBaseImageRelation>() : commonStorageOperations.GetAppLayersRelationsForCvds(session, cvdIds);

			for (int i = 0; i < dataToFetch.Info.Count; i++)
			{
				if (dataToFetch.Info[i].BaseImageIdentifier != null)
				{
					extractedData.Info[i].BaseLayer = SafeLookUpValue(layersByIdentifiers, dataToFetch.Info[i].BaseImageIdentifier);
					// A base identifier that has no stored image marks the entry invalid and
					// clears LayersFetched.
					if (extractedData.Info[i].BaseLayer == null)
					{
						ClearFetchingResult(extractedData.Info[i], FetchingResult.LayersFetched);
						extractedData.Info[i].InvalidBaseLayer = true;
					}
				}

				IList<BaseImage> addedLayers = this.BuildBaseImageList(dataToFetch.Info[i].AddedAppLayersIdentifiers, layersByIdentifiers);

				// A count mismatch means at least one requested layer was not resolved. With a
				// null identifier list, any built layer counts as a mismatch.
				if (ThereAreLessObjectsReadFromDatabaseThenIds(addedLayers, dataToFetch.Info[i].AddedAppLayersIdentifiers))
				{
					ClearFetchingResult(extractedData.Info[i], FetchingResult.LayersFetched);

					// Matching is by ID alone. Unresolved added and removed layers go into the
					// same InvalidAppLayers list.
					foreach (var img in dataToFetch.Info[i].AddedAppLayersIdentifiers)
					{
						var matchingBis = addedLayers.Where(l => l.ID == img.ID);
						if (!matchingBis.Any())
						{
							extractedData.Info[i].InvalidAppLayers.Add(img.ID);
						}
					}
				}

				IList<BaseImage> removedLayers = this.BuildBaseImageList(dataToFetch.Info[i].RemovedAppLayersIdentifiers, layersByIdentifiers);

				if (ThereAreLessObjectsReadFromDatabaseThenIds(removedLayers, dataToFetch.Info[i].RemovedAppLayersIdentifiers))
				{
					ClearFetchingResult(extractedData.Info[i], FetchingResult.LayersFetched);

					foreach (var img in dataToFetch.Info[i].RemovedAppLayersIdentifiers)
					{
						var matchingBis = removedLayers.Where(l => l.ID == img.ID);
						if (!matchingBis.Any())
						{
							extractedData.Info[i].InvalidAppLayers.Add(img.ID);
						}
					}
				}

				// Enforced relations for this entry's Cvd become the actual layers and Pending
				// ones the pending layers. Relations in any other status appear in neither list.
				var actualLayers = relations.Where(x => (dataToFetch.Info[i].CvdId != null && x.CvdId == dataToFetch.Info[i].CvdId.Id && x.LayerStatus == LayerStatus.Enforced)).Select(relation => relation.Layer).ToList();

				var pendingLayers = relations.Where(x => (dataToFetch.Info[i].CvdId != null && x.CvdId == dataToFetch.Info[i].CvdId.Id && x.LayerStatus == LayerStatus.Pending)).Select(relation => relation.Layer).ToList();

				extractedData.Info[i].ActualLayers = actualLayers;
				extractedData.Info[i].PendingLayers = pendingLayers;

				// Without a Cvd, a new Pvd holding the entry's device is passed in its place, so
				// AssignmentData is set on every entry.
				var cvd = extractedData.Info[i].Cvd ?? new Pvd() { Container = extractedData.Info[i].Device };
				extractedData.Info[i].AssignmentData = new CvdAssignmentData(cvd, actualLayers, pendingLayers, extractedData.Info[i].BaseLayer, addedLayers, removedLayers);
			}
		}

		/// <summary>
		/// Example: 3 identifiers with 2 images gives true, and null identifiers with 0 images
		/// gives false.
		/// </summary>
		private static bool ThereAreLessObjectsReadFromDatabaseThenIds(ICollection<BaseImage> layers, ICollection<ImageIdentifier> layerIds)
		{
			return layerIds != null ? layers.Count != layerIds.Count : layers.Count > 0;
		}
	}
}
