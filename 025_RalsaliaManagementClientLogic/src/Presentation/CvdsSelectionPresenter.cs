/*
 * Drives a CVD selection control that has two source lists, one of CVDs and one of collections,
 * and a single list of chosen entries. The constructor builds each source list as a subview with
 * its own child presenter and hooks the control's button and selection events. Chosen collections
 * are wrapped in CollectionInfoToManagementCvdInfoAdapter, so both kinds share one list. The Cvds
 * and Collections properties later split that list apart again by type. Close unhooks the same
 * handlers and closes both child presenters before the base presenter.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    /// <summary>
    /// T picks the concrete view class used for the CVD list. The new() constraint requires it to
    /// have a parameterless constructor.
    /// </summary>
    public class CvdsSelectionPresenter<T> : AbstractPresenter, ICvdsSelectionPresenter where T : SimpleCvdListViewBase, new()
    {
        private readonly ICvdsSelectionControl cvdsSelectionControl;
        private readonly ISimpleCVDListView cvdListView;
        private readonly ISimpleCollectionListView collectionListView;
        /// <summary>
        /// Both child presenters come back through the out arguments of InitSubView, and Close
        /// shuts them down.
        /// </summary>
        private readonly IPresenter collectionListPresenter;
        private readonly IPresenter cvdListPresenter;

        public event Action ExportProgramFilesDiff;
        public event Action ValuesChanged;

        public CvdsSelectionPresenter(ICvdsSelectionControl cvdsSelectionControl, string serverIP, IManagementSnapin snapin) : base(serverIP, snapin)
        {
            this.cvdsSelectionControl = cvdsSelectionControl;
            cvdsSelectionControl.ExportProgramFilesDiffClick += OnExportProgramFilesDiff;

            // InitSubView takes the control's placeholder for the list, builds the view, and
            // returns it together with its presenter. The collection list below is set up the same
            // way.
            cvdListView = ClientEnvironment.InitSubviewStrategy().InitSubView<T, ISimpleCVDListView, ManagementCvdInfo>(this.cvdsSelectionControl.GetCvdListViewControl, out cvdListPresenter, this.snapin, this.serverIP);
            cvdListView.SelectionChanged += CVDListViewSelectionChanged;

            collectionListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleCollectionListView, ISimpleCollectionListView, CollectionInfo>(this.cvdsSelectionControl.GetCollectionsListViewControl, out collectionListPresenter, this.snapin, this.serverIP);
            collectionListView.SelectionChanged += CollectionListViewSelectionChanged;

            cvdsSelectionControl.AddCvdsToSelectionClick += AddCvdsToSelection;
            cvdsSelectionControl.AddCollectionCvdsToSelectionClick += AddCollectionCvdsToSelection;
            cvdsSelectionControl.ShowCollectionsTabFirstTime += WizardShowCollectionsTabFirstTime;
            cvdsSelectionControl.ClearCvdSelectionClick += ClearCvdsSelection;
            cvdsSelectionControl.RemoveCvdsFromSelectionClick += RemoveCvdsFromSelection;
            cvdsSelectionControl.ValuesChanged += ControlValueChanged;
            cvdsSelectionControl.ValuesSelectionChanged += OnControlValuesSelectionChanged;
        }

        public override void Close()
        {
            cvdsSelectionControl.AddCvdsToSelectionClick -= AddCvdsToSelection;
            cvdsSelectionControl.AddCollectionCvdsToSelectionClick -= AddCollectionCvdsToSelection;
            cvdsSelectionControl.ShowCollectionsTabFirstTime -= WizardShowCollectionsTabFirstTime;
            cvdsSelectionControl.ClearCvdSelectionClick -= ClearCvdsSelection;
            cvdsSelectionControl.RemoveCvdsFromSelectionClick -= RemoveCvdsFromSelection;
            cvdsSelectionControl.ValuesChanged -= ControlValueChanged;
            cvdsSelectionControl.ValuesSelectionChanged -= OnControlValuesSelectionChanged;

            cvdListView.SelectionChanged -= CVDListViewSelectionChanged;
            collectionListView.SelectionChanged -= CollectionListViewSelectionChanged;

            collectionListPresenter.Close();
            cvdListPresenter.Close();
            base.Close();
        }

        private void CVDListViewSelectionChanged(IListView<ManagementCvdInfo> source)
        {
            // The Add button is enabled only while at least one CVD row is selected. The
            // collection list writes the same flag, so whichever list changed last decides its
            // state.
            cvdsSelectionControl.AddCvdsButtonEnable = cvdListView.GetSelectedDomainObjects().Count > 0;
        }

        private void CollectionListViewSelectionChanged(IListView<CollectionInfo> source)
        {
            cvdsSelectionControl.AddCvdsButtonEnable = collectionListView.GetSelectedDomainObjects().Count > 0;
        }

        public void ShowProgramFilesDiffButton(bool show)
        {
            cvdsSelectionControl.ShowProgramFilesDiffButton(show);
        }

        public void HideCvdCollections(bool hide)
        {
            cvdsSelectionControl.HideCvdCollections(hide);
        }

        /// <summary>
        /// The cast assumes the CVD child presenter implements ISimpleCVDListPresenter; any other
        /// type throws InvalidCastException here. The filter is given to both the presenter and the
        /// view before RebuildView, so the rebuild already applies it.
        /// </summary>
        public void InitCvdListFilters(FiltersControlRows filterControlRows)
        {
            var cvdListPresenter = (ISimpleCVDListPresenter)this.cvdListPresenter;
            cvdListPresenter.UserFilter = filterControlRows;
            this.cvdListView.InitFilterControl(filterControlRows);
            cvdListPresenter.RebuildView();
        }

        private void AddCvdsToSelection()
        {
            var selectedCvds = cvdListView.GetSelectedDomainObjects();
            cvdsSelectionControl.AddCvds(selectedCvds);
        }

        private void OnExportProgramFilesDiff()
        {
            if (ExportProgramFilesDiff != null)
            {
                ExportProgramFilesDiff();
            }
        }

        private void ControlValueChanged()
        {
            // Clear and the program-files diff button are enabled only while the selection holds
            // something. They are updated before outside listeners hear of the change.
            cvdsSelectionControl.ClearCvdsButtonEnable = !Empty;
            cvdsSelectionControl.ProgramFilesDiffButtonEnable = !Empty;

            OnValuesChanged();
        }

        private void OnValuesChanged()
        {
            if (ValuesChanged != null)
            {
                ValuesChanged();
            }
        }

        private void OnControlValuesSelectionChanged()
        {
            // Remove is enabled only when entries in the selection list itself are highlighted.
            cvdsSelectionControl.RemoveCvdsButtonEnable = cvdsSelectionControl.SelectionCvds.Count > 0;
        }

        private void AddCollectionCvdsToSelection()
        {
            var selectedCollections = collectionListView.GetSelectedDomainObjects();

            // The list is pre-sized to the number of selected collections. For example, 3 selected
            // collections become 3 adapters, added in one call.
            IList<ManagementCvdInfo> cvdInfos = new List<ManagementCvdInfo>(selectedCollections.Count);
            foreach (var selectedCollection in selectedCollections)
            {
                cvdInfos.Add(new CollectionInfoToManagementCvdInfoAdapter(selectedCollection));
            }
            cvdsSelectionControl.AddCvds(cvdInfos);
        }

        private void WizardShowCollectionsTabFirstTime()
        {
            // The collection list's OnShow runs only when the control raises its first-show event
            // for the collections tab.
            collectionListView.OnShow();
        }

        private void ClearCvdsSelection()
        {
            cvdsSelectionControl.Clear();
        }

        private void RemoveCvdsFromSelection()
        {
            var selection = cvdsSelectionControl.SelectionCvds;
            cvdsSelectionControl.Remove(selection);
        }

        public bool Empty
        {
            get { return cvdsSelectionControl.Empty; }
        }

        /// <summary>
        /// A new list is built on each read, and adapter-wrapped collections are skipped. A
        /// selection of 2 CVDs and 1 collection returns 2 items here and 1 from Collections.
        /// </summary>
        public IList<ManagementCvdInfo> Cvds
        {
            get
            {
                IList<ManagementCvdInfo> cvdInfos = new List<ManagementCvdInfo>();
                foreach (var cvdInfo in cvdsSelectionControl.Values)
                {
                    if (!(cvdInfo is CollectionInfoToManagementCvdInfoAdapter))
                    {
                        cvdInfos.Add(cvdInfo);
                    }
                }
                return cvdInfos;
            }
        }

        public IList<CollectionInfo> Collections
        {
            get
            {
                IList<CollectionInfo> cvdInfos = new List<CollectionInfo>();
                foreach (var cvdInfo in cvdsSelectionControl.Values)
                {
                    // Only adapter entries are taken, and each one is unwrapped to the
                    // CollectionInfo it was built from.
                    if (cvdInfo is CollectionInfoToManagementCvdInfoAdapter)
                    {
                        var cInfo = cvdInfo as CollectionInfoToManagementCvdInfoAdapter;
                        cvdInfos.Add(cInfo.Source);
                    }
                }
                return cvdInfos;
            }
        }

        /// <summary>
        /// Entries are passed to the control unchanged. Only AddCollectionCvdsToSelection wraps
        /// collections.
        /// </summary>
        public void Add(IList<ManagementCvdInfo> cvdInfos)
        {
            this.cvdsSelectionControl.AddCvds(cvdInfos);
        }

        public void Clear()
        {
            this.cvdsSelectionControl.Clear();
        }
    }
}
