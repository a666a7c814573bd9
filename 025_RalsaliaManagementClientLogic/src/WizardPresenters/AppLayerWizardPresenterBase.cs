/*
 * Base logic for wizards that assign app layers to a set of CVDs and collections. Subclasses
 * supply the selected CVD and collection IDs, and InitAppLayerSelectionPage merges them into one
 * effective CVD list. It then fetches the eligible layers, the compatible layers and the
 * assignment counts from the API, marks each layer by whether it is assigned to every effective
 * CVD, and fills the selection control. The shouldRequeryAppLayers flag gates that work, so the
 * work runs once and again only after the flag is set again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Management.ClientCommon.Helper;
using Management.ClientCommon.Wizards;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public abstract class AppLayerWizardPresenterBase : BaseWizardPresenter
    {
        protected readonly IManagementApi api;

        /// <summary>
        /// The flag defaults to false, so the page loads nothing until the flag is set true; each
        /// load clears it.
        /// </summary>
        protected bool shouldRequeryAppLayers;
        protected IList<PvdId> effectiveCvdIds;

        protected readonly ICollectionHelper collectionHelper;

        private readonly IAppLayerWizard wizard;

        protected AppLayerWizardPresenterBase(string serverIp, IManagementSnapin snapin,
                                              IManagementApi api,
                                              IAppLayerWizard wizard)
            : base(serverIp, snapin, wizard)
        {
            this.api = api;
            this.wizard = wizard;
            collectionHelper = ClientEnvironment.CreateCollectionHelper(api);
        }

        protected abstract IList<CollectionId> GetSelectedCollectionsIds();

        protected abstract List<PvdId> GetSelectedPvdIds();

        protected virtual void InitAppLayerSelectionPage()
        {
            if (!shouldRequeryAppLayers) return;

            effectiveCvdIds = collectionHelper.GetCombinedCvds(GetSelectedPvdIds(),
                                                               GetSelectedCollectionsIds());

            //Get all eligible app layers
            var allAppLayers = new List<BaseImageInfo>(api.GetAllEligibleAppLayers());

            //Get All layers that are compatible with all selected CVDs/Collections
            var appLayersForCollectionsAndCvds = new List<BaseImageInfo>(api.GetAppLayersForCollectionsAndCvds(effectiveCvdIds));

            var bicLocallyAssignedStatus = api.GetBiAssignedStatus(effectiveCvdIds);
            // ToDictionary throws if the status list holds the same BiIdentifier twice.
            var mapBisWithCount = bicLocallyAssignedStatus.ToDictionary(
                                                                                    bic => bic.BiIdentifier,
                                                                                    bic => bic.NumOfAssignedOrPendingCvds);

            // Overwrites NumOfLocalAssignedCvdsField on the objects in both lists with a 0 or 1
            // flag, so the control receives a flag rather than a count.
            SetLocallyAssignedBiValues(mapBisWithCount, allAppLayers);
            SetLocallyAssignedBiValues(mapBisWithCount, appLayersForCollectionsAndCvds);

            // Keeps only layers assigned to every effective desktop. A compatible layer that has
            // no status entry is treated as not assigned.
            var appLayersToShow = appLayersForCollectionsAndCvds.Where(x => mapBisWithCount.ContainsKey(x.BiIdentifier) && mapBisWithCount[x.BiIdentifier] == effectiveCvdIds.Count);

            // Except removes the fully assigned layers by BaseImageInfo's default equality and
            // also drops duplicates from the result.
            var appears = allAppLayers.Except(appLayersToShow).ToList();

            wizard.AppLayerSelectionControl.Init(appears, appLayersForCollectionsAndCvds);

            shouldRequeryAppLayers = false;
        }

        /// <summary>
        /// Sets 1 only when a layer's count equals the number of effective CVDs. With 3 CVDs, a
        /// count of 3 gives 1, while a count of 2 or no entry gives 0. With no effective CVDs, an
        /// entry with a count of 0 also gives 1.
        /// </summary>
        private void SetLocallyAssignedBiValues(IDictionary<ImageIdentifier, int> mapBisWithCount, IEnumerable<BaseImageInfo> allAppLayers)
        {
            foreach (var biInfo1 in allAppLayers)
            {
                if (!mapBisWithCount.ContainsKey(biInfo1.BiIdentifier) ||
                    mapBisWithCount[biInfo1.BiIdentifier] != effectiveCvdIds.Count)
                {
                    biInfo1.NumOfLocalAssignedCvdsField = 0;
                }
                else
                {
                    biInfo1.NumOfLocalAssignedCvdsField = 1;
                }
            }
        }
    }
}
