using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using System;

namespace Ralsalia.Management.ClientLogic.Presentation
{
	/// <summary>
	/// The collection chooser presenter
	/// </summary>
	public class CollectionChooserPresenter : AbstractPresenter, ICollectionChooserPresenter
	{
		private readonly IManagementApi api;
		private PvdId cvdId;
		private IPresenter collectionListPresenter;
		private ISimpleCollectionListView listView;
		private ICollectionControl collectionControl;
		private readonly  ObservableCollection<CollectionInfo> currentCollections = new ObservableCollection<CollectionInfo>();
		private readonly IList<CollectionInfo> removedFromCollections = new List<CollectionInfo>();
		private readonly IList<CollectionInfo> addedtoCollections = new List<CollectionInfo>();

        /// <summary>
        /// Initializes a new instance of the <see cref="CollectionChooserPresenter"/> class.
        /// </summary>
        /// <param name="snapin">The snapin.</param>
        /// <param name="api">The api.</param>
        /// <param name="serverIp">The server ip.</param>
		public CollectionChooserPresenter(IManagementSnapin snapin, IManagementApi api, string serverIp)
            : base(serverIp, snapin)
		{
			this.api = api;
		}


        /// <summary>
        /// Inits the control.
        /// </summary>
        /// <param name="control">The control.</param>
		public void InitControl(ICollectionControl control)
		{
			collectionControl = control;
			// The control is bound to the same observable list that InitCollections and the
			// add/remove handlers change, so it follows every change.
			collectionControl.SetCurrentCollections(currentCollections);
			collectionControl.RemoveCollection += RemoveCollection;
			collectionControl.AddCollection += AddCollection;
			listView = ClientEnvironment.CreateStaticCollectionListView(Snapin, serverIP);
			var viewEnvironment = (DialogListViewEnvironment)listView.ViewEnvironment;
			viewEnvironment.ContainerControl = collectionControl.AllCollectionsControl;
			collectionListPresenter = listView.OnInitialize();
			listView.OnShow();
		}

        /// <summary>
        /// Closes this instance.
        /// </summary>
		public override void Close()
		{
			// Close may run before InitControl, so both fields may still be null here.
			if (collectionListPresenter != null)
			{
				collectionListPresenter.Close();
			}
			if (collectionControl != null)
			{
				collectionControl.RemoveCollection -= RemoveCollection;
				collectionControl.AddCollection -= AddCollection;
			}
			base.Close();
		}

        /// <summary>
        /// Inits the collections.
        /// </summary>
        /// <param name="id">The PVD id.</param>
		public void InitCollections(PvdId id)
		{
			// Re-initialising with the same desktop id is skipped, so pending additions and
			// removals survive repeated calls; a new id reloads the current list.
			if (cvdId != null && id.Equals(cvdId))
			{
				return;
			}
			cvdId = id;
			removedFromCollections.Clear();
			addedtoCollections.Clear();
			// The list is emptied before the asynchronous load starts, so the control shows
			// nothing until the server reply fills it.
			currentCollections.Clear();
			ASyncInvoke(() => api.ListCVDStaticCollections(cvdId), currCollections =>
				{
					foreach (var collection in currCollections)
					{
						currentCollections.Add(collection);
					}
				});
		}

        /// <summary>
        /// Gets the added collections.
        /// </summary>
        /// <value>
        /// The added collections.
        /// </value>
		public IList<CollectionInfo> AddedCollections
		{
			get { return addedtoCollections; }
		}

		/// <summary>
		/// Collections already shown as current are skipped, so nothing is recorded as added twice
		/// in one session.
		/// </summary>
		private void AddCollection()
		{
			var selectedCollections = listView.GetSelectedDomainObjects();
			foreach (var collection in selectedCollections)
			{
				if (currentCollections.Contains(collection))
				{
					continue;
				}
				currentCollections.Add(collection);
				addedtoCollections.Add(collection);
			}

		}

		/// <summary>
		/// Removing a collection that was added earlier in this session only cancels that addition,
		/// so it does not appear in both the removed and the added lists sent by Commit.
		/// </summary>
		private void RemoveCollection(IList<CollectionInfo> selectedCollections)
		{
			foreach (var collection in selectedCollections)
			{
				if (!addedtoCollections.Remove(collection))
				{
					removedFromCollections.Add(collection);
				}
				currentCollections.Remove(collection);
			}
		}

        /// <summary>
        /// Commits this instance.
        /// </summary>
		public void Commit()
		{
			// Nothing is sent to the server when no addition or removal was made.
			if (removedFromCollections.Count == 0 && addedtoCollections.Count == 0)
			{
				return;
			}
			api.ChangeCollections(cvdId, ExtractCollectionIds(removedFromCollections), ExtractCollectionIds(addedtoCollections));
		}

		/// <summary>
		/// Keeps the input order; an empty input gives an empty list.
		/// </summary>
		private static IList<CollectionId> ExtractCollectionIds(IEnumerable<CollectionInfo> collections)
		{
            IList<CollectionId> ids = new List<CollectionId>();
			foreach (var collection in collections)
			{
				ids.Add(collection.CollectionId);
			}
			return ids;
		}
	}
}
