/*
 * Runs assignment-compatibility validation for selected devices, selected CVDs, whole collections
 * or the earlier CVDs of a base image, and collects the outcome for a wizard page. Each Validate
 * variant hands ASyncInvoke a work step and a completion step. The work step appends results to a
 * shared list, records the ids it checked and pushes each batch to the page presenter through
 * AddValidationResult. The completion step tells the presenter validation is finished and raises
 * AfterValidation. Because the recorded id sets also serve as a rerun guard, Clear must be called
 * before a fresh validation can run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class ValidationPageSupport : AbstractPresenter, IValidationPageSupport
    {
        /// <summary>
        /// Created here from the snapin and server address, but not referenced anywhere else in
        /// this class.
        /// </summary>
        private readonly ServerConnectionAdapter serverConnectionAdapter;
        private readonly IManagementApi api;
        private readonly IValidationPagePresenter validationPresenter;
        /// <summary>
        /// Cumulative results from every batch; the presenter and GetAssignmentCvdLists read this
        /// same list.
        /// </summary>
        private readonly List<AssignmentCompatibilityValidationResult> validationResults;
        /// <summary>
        /// Every CVD id validated so far; a non-empty set makes the CVD Validate variants return at
        /// once without validating.
        /// </summary>
        private readonly HashSet<PvdId> allPvdIds;
        /// <summary>
        /// Filled only by ValidateBaseImageUpgrade when includeReference is true, and kept apart so
        /// reference CVDs can be split into ok and blocked on their own.
        /// </summary>
        private readonly HashSet<PvdId> allReferencePvdIdsForUpgrade;
        /// <summary>
        /// Device ids validated so far; a non-empty set makes the device Validate variants return
        /// at once without validating.
        /// </summary>
        private readonly HashSet<ContainerId> allDeviceIds;

        public event Action AfterValidation;
        public event Action NewValidationResult;

        public ValidationPageSupport(string serverIp,
            IManagementSnapin snapin,
            IManagementApi api,
            IValidationPagePresenter validationPresenter)
            : base(serverIp, snapin)
        {
            serverConnectionAdapter = new ServerConnectionAdapter(snapin, serverIp);
            this.api = api;
            this.validationPresenter = validationPresenter;
            validationResults = new List<AssignmentCompatibilityValidationResult>();
            allPvdIds = new HashSet<PvdId>();
            allReferencePvdIdsForUpgrade = new HashSet<PvdId>();
            allDeviceIds = new HashSet<ContainerId>();
        }

        public void Validate(List<ContainerId> selectedDeviceIds, ImageIdentifier biIdentifier, DomainInfo domainInfo, DeviceBaseLayerValidationMethod validationMethod)
        {
            // Only devices recorded by an earlier run count here; CVD ids already recorded do not
            // stop a device validation.
            if (AllDeviceIds.Count > 0)
            {
                //This is a rerun of the wizard. Revalidating cvd's, will add the same validation results

                validationPresenter.FinishValidating();
                // An early return skips the work step and the completion step, so AfterValidation
                // is not raised.
                return;
            }
            ASyncInvoke(
                InProgressAction(() =>
                {
                    // The id list and a delegate that binds the image and domain are handed to
                    // ValidationFetcher.ValidateAssignment, which returns the results to append.
                    validationResults.AddRange(ValidationFetcher.ValidateAssignment(selectedDeviceIds,
                                                                                    ids =>
                                                                                    validationMethod(ids, biIdentifier, domainInfo)));
                    allDeviceIds.UnionWith(selectedDeviceIds);
                    // The whole cumulative list is passed here; the rerun guard means it holds
                    // only this run's results.
                    AddValidationResult(selectedDeviceIds, validationResults);
                }, ManagementStrings.RunningValidations()),
                () =>
                {
                    validationPresenter.FinishValidating();
                    OnAfterValidation();
                }
                );
        }

        public void Validate(List<ContainerId> selectedContainerIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayers, DomainInfo domainInfo, DeviceBaseAndAppLayersValidationMethod validationMethod)
        {
            // Same rerun guard as the base-layer overload, keyed on recorded device ids.
            if (AllDeviceIds.Count > 0)
            {
                //This is a rerun of the wizard. Revalidating cvd's, will add the same validation results

                validationPresenter.FinishValidating();
                return;
            }
            ASyncInvoke(
                InProgressAction(() =>
                {
                    // Same flow as the base-layer overload, except the delegate also binds the app
                    // layers.
                    validationResults.AddRange(ValidationFetcher.ValidateAssignment(selectedContainerIds,
                                                                                    ids =>
                                                                                    validationMethod(ids, biIdentifier, appLayers, domainInfo)));
                    allDeviceIds.UnionWith(selectedContainerIds);
                    AddValidationResult(selectedContainerIds, validationResults);
                }, ManagementStrings.RunningValidations()),
                () =>
                {
                    validationPresenter.FinishValidating();
                    OnAfterValidation();
                });
        }

        public void Validate(IList<PvdId> selectedPvdIds, IEnumerable<CollectionId> collectionIds, GeneralValidationMethod validationMethod)
        {
            // This guard also covers collection ids, so the selection and its collections are
            // validated only once until Clear.
            if (AllPvdIds.Count > 0)
            {
                //This is a rerun of the wizard. Revalidating cvd's, will add the same validation results

                validationPresenter.FinishValidating();
                return;
            }
            ASyncInvoke(
                InProgressAction( () =>
                                      {
                                          // Selected CVDs are validated first so that the
                                          // collection loop below can leave them out.
                                          validationResults.AddRange(ValidationFetcher.ValidateAssignment(selectedPvdIds, ids => validationMethod(ids)));
                                          allPvdIds.UnionWith(selectedPvdIds);
                                          // A copy is passed because the collection loop keeps
                                          // appending to validationResults while the presenter
                                          // update may still be pending.
                                          AddValidationResult(selectedPvdIds, validationResults.ToList());
                                          foreach (CollectionId id in collectionIds)
                                          {
                                              // Page numbers start at 1; the loop stops once page
                                              // reaches the collection's PageCount, so PageCount 3
                                              // fetches pages 1, 2 and 3, and PageCount 0 or 1
                                              // fetches only page 1.
                                              var page = 1;
                                              while (true)
                                              {
                                                  QueryPage<PvdId> queryPage = api.NextCollectionCvdIds(id, ValidationFetcher.CreatePageProperties(page));
                                                  var elements = new List<PvdId>(queryPage.Elements);
                                                  // Ids already validated are dropped, whether
                                                  // selected or from an earlier collection; if CVD A
                                                  // is selected and a collection holds A and B, only B
                                                  // is validated, and a CVD in two collections is
                                                  // checked once.
                                                  var elementsWithoutSelectedCollections = elements.Except(allPvdIds).ToList();
                                                  allPvdIds.UnionWith(elementsWithoutSelectedCollections);
                                                  IList<AssignmentCompatibilityValidationResult> currValidationResults =
                                                      validationMethod(elementsWithoutSelectedCollections);
                                                  validationResults.AddRange(currValidationResults);
                                                  AddValidationResult(elementsWithoutSelectedCollections, currValidationResults);
                                                  if (page >= queryPage.PageCount)
                                                      break;
                                                  page++;
                                              }
                                          }
                                      }, ManagementStrings.RunningValidations()),
                () =>
                {
                    validationPresenter.FinishValidating();
                    OnAfterValidation();
                });
        }

        public void ValidateBaseImageUpgrade(ImageIdentifier biIdentifier, bool includeReference, CvdLayersValidationMethod validationMethod)
        {
            // Only recorded CVD ids trip this guard, so a rerun after a completed upgrade
            // validation returns without clearing the presenter.
            if (AllPvdIds.Count > 0)
            {
                //This is a rerun of the wizard. Revalidating cvd's, will add the same validation results

                validationPresenter.FinishValidating();
                return;
            }
            // Clears the presenter's display only; the result list and id sets are left as they
            // are.
            validationPresenter.ClearValidations(); //incase rerun with different bi identifier

            ASyncInvoke(
                () =>
                {
                    // The same page number is used for both queries, one on the image's earlier
                    // CVDs and one on its reference CVDs.
                    int page = 1;
                    while (true)
                    {
                        //BI validation
                        QueryPage<PvdId> queryPage = api.NextBIPreviousVersionCvdIds(biIdentifier, ValidationFetcher.CreatePageProperties(page));
                        var possibleElements = new List<PvdId>(queryPage.Elements);
                        // Every earlier CVD id is recorded, including ones on pages where no
                        // result is returned.
                        allPvdIds.UnionWith(possibleElements);
                        //Reference Cvd validation
                        var referenceElements = new List<PvdId>();
                        // Stays null when references are excluded, which makes the loop's end test
                        // depend only on the main query.
                        QueryPage<PvdId> referenceQueryPage = null;
                        if (includeReference)
                        {
                            referenceQueryPage = api.NextBIPreviousVersionReferenceCvdIds(biIdentifier, ValidationFetcher.CreatePageProperties(page));
                            referenceElements = new List<PvdId>(referenceQueryPage.Elements);
                            //we need to have the full reference pvdId list from this bi
                            allReferencePvdIdsForUpgrade.UnionWith(referenceElements);
                        }

                        // Earlier and reference CVDs are validated together in one call per page,
                        // with the new image as the only layer and null for the third argument.
                        var combinedElements = new List<PvdId>();
                        combinedElements.AddRange(possibleElements);
                        combinedElements.AddRange(referenceElements);

                        IList<AssignmentCompatibilityValidationResult> currValidationResults =
                            validationMethod(combinedElements, new List<ImageIdentifier> {biIdentifier}, null);
                        validationResults.AddRange(currValidationResults);
                        AddValidationResult(combinedElements, currValidationResults);
                        // The loop runs to the larger of the two page counts; with 2 main pages
                        // and 4 reference pages it requests pages 1 to 4 from both queries.
                        if (page >= queryPage.PageCount && (referenceQueryPage == null || page >= referenceQueryPage.PageCount))
                            break;
                        page++;
                    }
                },
                () =>
                {
                    validationPresenter.FinishValidating();
                    OnAfterValidation();
                });
        }

        public void Validate(List<PvdId> selectedPvdIds, ImageIdentifier biIdentifier, ImageIdentifier layerIdentifier, CvdBaseAndAppLayerValidationMethod validationMethod)
        {
            if (AllPvdIds.Count > 0)
            {
                //This is a rerun of the wizard. Revalidating cvd's, will add the same validation results

                validationPresenter.FinishValidating();
                return;
            }

            ASyncInvoke(
                () =>
                    {
                        // Like the base-layer device overload, but for CVD ids, with a base image
                        // and one app layer bound into the delegate.
                        validationResults.AddRange(ValidationFetcher.ValidateAssignment(selectedPvdIds,
                                                                                        ids =>
                                                                                        validationMethod(ids,
                                                                                                         biIdentifier,
                                                                                                         layerIdentifier)));
                        allPvdIds.UnionWith(selectedPvdIds);
                        // The whole cumulative list is passed; after the rerun guard it holds only
                        // this run's results.
                        AddValidationResult(selectedPvdIds, validationResults);
                    },
                () =>
                {
                    validationPresenter.FinishValidating();
                    OnAfterValidation();
                });
        }

        /// <summary>
        /// Passes the number of ids checked along with the batch, so the presenter gets a count
        /// even when no result came back.
        /// </summary>
        private void AddValidationResult(ICollection<PvdId> currPvdIds, IList<AssignmentCompatibilityValidationResult> currValidationResults)
        {
            ((IManagementConsole)snapin).DoAsynchronousInvoke(new Action(() => validationPresenter.AddValidations(currPvdIds.Count, currValidationResults)));
            // NewValidationResult is raised only for batches that produced at least one result.
            if (currValidationResults.Count > 0)
                OnNewValidationResult();
        }

        /// <summary>
        /// Device-id twin of the overload above; only the id type differs.
        /// </summary>
        private void AddValidationResult(ICollection<ContainerId> currDeviceIds, IList<AssignmentCompatibilityValidationResult> currValidationResults)
        {
            ((IManagementConsole)snapin).DoAsynchronousInvoke(new Action(() => validationPresenter.AddValidations(currDeviceIds.Count, currValidationResults)));
            if (currValidationResults.Count > 0)
                OnNewValidationResult();
        }

        public IList<AssignmentCompatibilityValidationResult> ValidationResult
        {
            // Returns the live list rather than a copy, so callers see later appends and a Clear.
            get { return validationResults; }
        }

        public IList<PvdId> AllPvdIds
        {
            // Each read returns a fresh copy, so changing it does not touch the recorded set.
            get { return allPvdIds.ToList(); }
        }

        public IList<PvdId> AllReferencePvdIds
        {
            get {return allReferencePvdIdsForUpgrade.ToList();}
        }

        public IList<ContainerId> AllDeviceIds
        {
            get { return allDeviceIds.ToList(); }
        }

        /// <summary>
        /// Resets both the presenter display and all recorded state, which lets the next Validate
        /// call run instead of returning early.
        /// </summary>
        public void Clear()
        {
            validationPresenter.ClearValidations();
            validationResults.Clear();
            allPvdIds.Clear();
            allReferencePvdIdsForUpgrade.Clear();
            allDeviceIds.Clear();
        }

        public void GetAssignmentCvdLists(out List<PvdId> okList, out List<PvdId> blocked)
        {
            // Only CVD ids are split; results for device ids match none of these and are ignored.
            GetAssignmentCvdLists(AllPvdIds, validationResults, out okList, out blocked);
        }

        public void GetAssignmentReferenceCvdListsForUpgrade(out List<PvdId> okList, out List<PvdId> blocked)
        {
            // Splits only the reference CVDs using the same cumulative results, so results for
            // other CVDs are skipped.
            GetAssignmentCvdLists(AllReferencePvdIds, validationResults, out okList, out blocked);
        }

        /// <summary>
        /// Every id starts in okList; any result for an id in pvdIds whose status is neither Passed
        /// nor Ignored moves it to blocked. With ids A and B and a failed result for B, okList is A
        /// and blocked is B.
        /// </summary>
        private static void GetAssignmentCvdLists(IEnumerable<PvdId> pvdIds, IEnumerable<AssignmentCompatibilityValidationResult> validationResultsList, 
            out List<PvdId> okList, out List<PvdId> blocked)
        {
            var validpvdIds = new HashSet<PvdId>();
            foreach (PvdId pvdId in pvdIds)
            {
                validpvdIds.Add(pvdId);
            }
            // Built from pvdIds, so for any id that appears there twice only the first copy is
            // removed below.
            okList = new List<PvdId>(pvdIds);
            blocked = new List<PvdId>();
            foreach (AssignmentCompatibilityValidationResult result in validationResultsList)
            {
                // Results whose element is not in pvdIds are skipped, which keeps reference and
                // non-reference splits apart.
                if (validpvdIds.Contains(new PvdId(result.ElementId)) &&
                    result.Status != AssignmentCompatibilityValidationResult.ValidationCode.Passed && result.Status != AssignmentCompatibilityValidationResult.ValidationCode.Ignored)
                {
                    // An id with two non-passing results is added to blocked twice.
                    blocked.Add(new PvdId(result.ElementId));
                    okList.Remove(new PvdId(result.ElementId));
                }
            }
        }

        private void OnAfterValidation()
        {
            // Both event raisers do nothing when there are no subscribers.
            if (AfterValidation != null)
                AfterValidation();
        }

        private void OnNewValidationResult()
        {
            if (NewValidationResult != null)
                NewValidationResult();
        }
    }
}
