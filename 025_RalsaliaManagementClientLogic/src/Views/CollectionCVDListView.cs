/*
 * Shows the devices belonging to one collection and exposes collection-wide commands as tree-node
 * actions, context-menu actions and events. The collection id is parsed from the current tree
 * node's tag each time it is read, so every raised event carries the id of the node the view is
 * bound to. OnInitialize first runs the base initialization and then adds action groups and
 * entries, each gated by a UserActionPermissions check against the view's server. Each private
 * handler raises one event with that id and does nothing while the event has no subscribers.
 * InitView hands this view to a CollectionCvdListPresenter, and public methods such as the
 * confirmation dialogs, CreateEditCollectionWindow, RenameView and RebuildCollectionTree give
 * callers ways to act back on the console.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon.Windows;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Presentation;
    using Ralsalia.Management.Common;

    /// <summary>
    /// <see cref="CollectionCVDListView"/> view displays CVDs that have created the specified collection.
    /// </summary>
    public class CollectionCVDListView : RegularCVDListView, ICollectionCvdListView
    {
        /// <summary>
        /// The allow network operations action
        /// </summary>
        private Action<CollectionId, bool> allowNetOperationsAction;

        /// <summary>
        /// The wakeup collection action
        /// </summary>
        private Action<CollectionId> wakeupCollectionAction;
        
        /// <summary>
        /// The restart collection action
        /// </summary>
        private Action<CollectionId> restartCollectionAction;
        
        /// <summary>
        /// The remove from a collection action
        /// </summary>
        private Action<IList<ManagementCvdInfo>, CollectionId> removeFromACollectionAction;
        
        /// <summary>
        /// The assign bi to collection action
        /// </summary>
        private Action<CollectionId> assignBIToCollectionAction;
        
        /// <summary>
        /// The assign layer to collection action
        /// </summary>
        private Action<CollectionId> assignLayerToCollectionAction;
        
        /// <summary>
        /// The set driver library to collection
        /// </summary>
        private Action<CollectionId> setDriverLibraryToCollection;
        
        /// <summary>
        /// The enforce bi to collection action
        /// </summary>
        private Action<CollectionId> enforceBIToCollectionAction;
        
        /// <summary>
        /// The assign policy to collection action
        /// </summary>
        private Action<CollectionId> assignPolicyToCollectionAction;
        
        /// <summary>
        /// The remove collection action
        /// </summary>
        private Action<CollectionId> removeCollectionAction;
        
        /// <summary>
        /// The compare collection action
        /// </summary>
        private Action<CollectionId> compareCollectionAction;
        
        /// <summary>
        /// The collection program file inventory action
        /// </summary>
        private Action<CollectionId> collectionProgramFileInventoryAction;

        /// <summary>
        /// Occurs when [allow net operations action].
        /// </summary>
        public event Action<CollectionId, bool> AllowNetOperationsAction
        {
            // Lock-free subscription: take a snapshot of the field, build a combined delegate, and
            // publish it only if the field still holds that snapshot. If another thread changed
            // the field in between, CompareExchange returns the newer value and the loop retries
            // with it. Example: the field holds A and this thread adds B while another thread
            // publishes A+C. The exchange fails and returns A+C, and the second pass stores A+C+B,
            // so neither handler is lost.
            add
            {
                Action<CollectionId, bool> oldValue;
                // This first read seeds the loop. Later passes reuse whatever CompareExchange
                // reported as the field's current value instead of reading the field again.
                Action<CollectionId, bool> newValue = this.allowNetOperationsAction;
                do
                {
                    oldValue = newValue;
                    // Delegates are immutable, so Combine builds a new invocation list and leaves
                    // oldValue untouched. When oldValue is null (no subscribers yet), Combine
                    // returns value itself.
                    Action<CollectionId, bool> combineValue  = (Action<CollectionId, bool>)Delegate.Combine(oldValue, value);
                    // The field is written only if it still equals oldValue. The return value is
                    // what the field held before the call, so equality with oldValue means this
                    // thread's delegate was stored and the loop ends.
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.allowNetOperationsAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Unsubscription uses the same compare-and-retry loop, so a concurrent add or remove
            // on this event cannot be overwritten by a stale snapshot.
            remove
            {
                Action<CollectionId, bool> oldValue;
                Action<CollectionId, bool> newValue = this.allowNetOperationsAction;
                do
                {
                    oldValue = newValue;
                    // Delegate.Remove drops the last matching occurrence of value and returns
                    // oldValue unchanged if value is not present. Removing the only handler yields
                    // null, which is what the null checks in the raising handlers rely on.
                    Action<CollectionId, bool> removeValue = (Action<CollectionId, bool>)Delegate.Remove(oldValue, value);
                    // When no other thread has touched the field, this succeeds on the first pass.
                    // Each retry recomputes the removal against the fresh value so that a handler
                    // added meanwhile is kept.
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.allowNetOperationsAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [wakeup collection action].
        /// </summary>
        public event Action<CollectionId> WakeupCollectionAction
        {
            // Same compare-and-retry subscription as AllowNetOperationsAction, applied to the
            // wakeupCollectionAction field that OnWakeupAction raises.
            add
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.wakeupCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> combineValue  = (Action<CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.wakeupCollectionAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Lock-free removal for the wakeup event. When the last handler is removed the field
            // becomes null and OnWakeupAction then skips raising.
            remove
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.wakeupCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> removeValue = (Action<CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.wakeupCollectionAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [restart collection action].
        /// </summary>
        public event Action<CollectionId> RestartCollectionAction
        {
            // Subscription for the restart event, which the public OnRestartAction raises with the
            // current collection id.
            add
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.restartCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> combineValue = (Action<CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.restartCollectionAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Removal for the restart event, following the same snapshot, Remove and
            // CompareExchange cycle.
            remove
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.restartCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> removeValue = (Action<CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.restartCollectionAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [remove from a collection action].
        /// </summary>
        public event Action<IList<ManagementCvdInfo>, CollectionId> RemoveFromACollectionAction
        {
            // Unlike most events here, this one carries the rows selected in the list as well as
            // the collection id, so its delegate type differs but the lock-free pattern is
            // unchanged.
            add
            {
                Action<IList<ManagementCvdInfo>, CollectionId> oldValue;
                Action<IList<ManagementCvdInfo>, CollectionId> newValue = this.removeFromACollectionAction;
                do
                {
                    oldValue = newValue;
                    // Combine is cast back to the two-argument Action type, because
                    // Delegate.Combine returns the base Delegate type.
                    Action<IList<ManagementCvdInfo>, CollectionId> combineValue  = (Action<IList<ManagementCvdInfo>, CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.removeFromACollectionAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Removal for the remove-members event. It is raised from the list-row context menu
            // added in AddSpecificCollectionActions.
            remove
            {
                Action<IList<ManagementCvdInfo>, CollectionId> oldValue;
                Action<IList<ManagementCvdInfo>, CollectionId> newValue = this.removeFromACollectionAction;
                do
                {
                    oldValue = newValue;
                    // Remove returns a plain Delegate, so the cast restores the typed Action
                    // before the exchange.
                    Action<IList<ManagementCvdInfo>, CollectionId>
                        removeValue = (Action<IList<ManagementCvdInfo>, CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.removeFromACollectionAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [assign bi to collection action].
        /// </summary>
        public event Action<CollectionId> AssignBIToCollectionAction
        {
            // Subscription for the assign-base-layer event raised by OnAssignBICollectionAction.
            add
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.assignBIToCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> combineValue  = (Action<CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.assignBIToCollectionAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Removal for the assign-base-layer event, using the same retry-until-unchanged loop.
            remove
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.assignBIToCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> removeValue = (Action<CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.assignBIToCollectionAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [assign layer to collection action].
        /// </summary>
        public event Action<CollectionId> AssignLayerToCollectionAction
        {
            // Subscription for the assign-layer event. Its menu entry shares the
            // assignmentOfBILayers gate with the base-layer entry in OnInitialize.
            add
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.assignLayerToCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> combineValue  = (Action<CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.assignLayerToCollectionAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Removal for the assign-layer event.
            remove
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.assignLayerToCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> removeValue = (Action<CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.assignLayerToCollectionAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [set driver library to collection].
        /// </summary>
        public event Action<CollectionId> SetDriverLibraryToCollection
        {
            // Subscription for the driver-library event. The backing field has the same name as
            // the event, so this.setDriverLibraryToCollection is the private delegate field and
            // not the event.
            add
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.setDriverLibraryToCollection;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> combineValue = (Action<CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.setDriverLibraryToCollection, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Removal for the driver-library event, with the same lock-free loop.
            remove
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.setDriverLibraryToCollection;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> removeValue = (Action<CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.setDriverLibraryToCollection, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [enforce bi to collection action].
        /// </summary>
        public event Action<CollectionId> EnforceBIToCollectionAction
        {
            // Subscription for the enforce-all-layers event raised by OnEnforceBICollectionAction.
            add
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.enforceBIToCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> combineValue = (Action<CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.enforceBIToCollectionAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Removal for the enforce-all-layers event.
            remove
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.enforceBIToCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> removeValue = (Action<CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.enforceBIToCollectionAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [assign policy to collection action].
        /// </summary>
        public event Action<CollectionId> AssignPolicyToCollectionAction
        {
            // Subscription for the assign-policy event raised by OnAssignPolicyCollectionAction.
            add
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.assignPolicyToCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> combineValue  = (Action<CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.assignPolicyToCollectionAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Removal for the assign-policy event.
            remove
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.assignPolicyToCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> removeValue = (Action<CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.assignPolicyToCollectionAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [remove collection action].
        /// </summary>
        public event Action<CollectionId> RemoveCollectionAction
        {
            // Subscription for the delete-collection event. Its menu entry is added last in
            // OnInitialize, after a separator.
            add
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.removeCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> combineValue = (Action<CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.removeCollectionAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Removal for the delete-collection event.
            remove
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.removeCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> removeValue = (Action<CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.removeCollectionAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [compare collection action].
        /// </summary>
        public event Action<CollectionId> CompareCollectionAction
        {
            // Subscription for the compare event raised by OnCompareAction from the Programs
            // group.
            add
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.compareCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> combineValue  = (Action<CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.compareCollectionAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Removal for the compare event.
            remove
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.compareCollectionAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> removeValue = (Action<CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.compareCollectionAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Occurs when [collection program file inventory action].
        /// </summary>
        public event Action<CollectionId> CollectionProgramFileInventoryAction
        {
            // Subscription for the program file inventory event raised by
            // OnCollectionProgramFileInventoryAction.
            add
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.collectionProgramFileInventoryAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> combineValue  = (Action<CollectionId>)Delegate.Combine(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.collectionProgramFileInventoryAction, 
                        combineValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }

            // Removal for the program file inventory event, which completes the eleven
            // custom-accessor events in this class.
            remove
            {
                Action<CollectionId> oldValue;
                Action<CollectionId> newValue = this.collectionProgramFileInventoryAction;
                do
                {
                    oldValue = newValue;
                    Action<CollectionId> removeValue = (Action<CollectionId>)Delegate.Remove(oldValue, value);
                    newValue = System.Threading.Interlocked.CompareExchange(
                        ref this.collectionProgramFileInventoryAction, 
                        removeValue, 
                        oldValue);
                }
                while (newValue != oldValue);
            }
        }

        /// <summary>
        /// Gets Id of the collection.
        /// </summary>
        /// <returns>
        /// Returns <see cref="CollectionId"/> object.
        /// </returns>
        public CollectionId CollectionId
        {
            // Not cached: every read parses the node tag again, so each handler call reflects the
            // tag of the node the view currently represents.
            get
            {
                // The ITEM_ID tag of the tree node is converted into a CollectionId by
                // CollectionId.Parse. The same id feeds both the query built in InitView and every
                // event argument.
                return CollectionId.Parse(ViewEnvironment.GetNodeTag(NodeTagProperties.ITEM_ID));
            }
        }

        /// <summary>
        /// Initializes the view params.
        /// </summary>
        protected override void InitViewParams()
        {
            // An IdColumn instance is created only to read its SortProperty, so the list starts
            // sorted by the device id column.
            this.DefaultSortBy = ((ColumnInfo)new CVDListViewBase.IdColumn()).SortProperty;
        }

        /// <summary>
        /// Initializes the <see cref="IListViewPresenter"/> object.
        /// </summary>
        /// <returns>
        /// Returns the new initalized presenter object.
        /// </returns>
        protected override AbstractPresenter InitView()
        {
            // The paging model pages through a query created for this collection on the view's
            // server. It is given an identity comparer, a content comparer that receives this
            // view, an extractor of the PvdId key, and a reflection-based copier for
            // ManagementCvdInfo items.
            PagingModel<ManagementCvdInfo, PvdId> resultsModel = new PagingModel<ManagementCvdInfo, PvdId>(
                SnapIn.ManagementApi(this.ServerIP).CreateCVDCollectionsQuery(this.CollectionId), 
                this.PageProperties, 
                new CVDListViewBase.ManagementCvdInfoIdentityComparer(), 
                new CVDListViewBase.ManagementCvdInfoContentComparer(this), 
                new ManagementCvdIdentityExtractor(), 
                new ReflectionObjectCopier<ManagementCvdInfo>());
            // The assistant is built from the view's ServerIP, the snap-in, a dedicated assistant
            // view and the client file services. It is passed into the presenter below as a
            // collaborator.
            CollectionPresenterAssistant collectionPresenterAssistant = new CollectionPresenterAssistant(
                ServerIP, 
                this.SnapIn, 
                new CollectionPresenterAssitantView(SnapIn), 
                ClientEnvironment.GetFileServices());
            // The presenter receives this view, the assistant, the management API for
            // ViewEnvironment.ServerIP, the paging model, a new Windows Forms timer and the file
            // services. Its return value becomes the view's presenter through the base class.
            return new CollectionCvdListPresenter(
                this, 
                collectionPresenterAssistant, 
                SnapIn.ManagementApi(ViewEnvironment.ServerIP), 
                resultsModel, 
                new System.Windows.Forms.Timer(), 
                ClientEnvironment.GetFileServices());
        }

        /// <summary>
        /// Performs initialization of CVD Collections list view.
        /// </summary>
        /// <returns>
        /// Returns new initialized presenter object, based on the current status of the view.
        /// </returns>
        public override IPresenter OnInitialize()
        {
            // The base initialization runs first, and the collection-specific entries below are
            // added after it. The presenter it returns is the one handed back at the end.
            IPresenter presenter = base.OnInitialize();

            // Editing collection details requires ManageCollections. The same permission also
            // gates the Delete entry near the end of the method.
            if (UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.ManageCollections))
            {
                // The same string is used for both arguments here, while other entries pass
                // distinct strings such as AssignBaseLayerToACollection.
                ViewEnvironment.AddTreeViewNodeAction(
                    ManagementStrings.EditCollectionInfo(), 
                    ManagementStrings.EditCollectionInfo(), 
                    this.OnEditCollectionInfoAction);
                AddTreeViewActionSeparator();
            }

            // The Programs group and its entries appear only with ViewBaseImages, so without it no
            // Programs group is created at all.
            if (UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.ViewBaseImages))
            {
                IClientActionGroup softwareActionGroup = 
                    this.ViewEnvironment.AddTreeViewNodeActionGroup(
                        ManagementStrings.Programs(), 
                        ManagementStrings.Programs());
                // Program file inventory is placed inside the Programs group and raises
                // CollectionProgramFileInventoryAction through its handler.
                ViewEnvironment.AddTreeViewNodeAction(
                    softwareActionGroup, 
                    ManagementStrings.CvdProgramFileInventoy(), 
                    ManagementStrings.CvdProgramFileInventoy(), 
                    this.OnCollectionProgramFileInventoryAction);
                // The compare entry is gated by the ViewBaseImages permission and is added to the
                // same Programs group as the inventory entry.
                if (UserActionPermissions.ActionPermission(
                    ViewEnvironment.ServerIP, 
                    UserActions.ViewBaseImages))
                {
                    ViewEnvironment.AddTreeViewNodeAction(
                        softwareActionGroup, 
                        ManagementStrings.CompareProgramsWithLayers(), 
                        ManagementStrings.CompareProgramsWithLayers(), 
                        this.OnCompareAction);
                }

                // A separator closes the Programs group's block only when that group was added.
                AddTreeViewActionSeparator();
            }

            bool assignmentOfBILayers = UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.AssignBaseImageToCollection);
            bool assignmentOfALayers = UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.AssignBaseImageToCollection);
            // The Layers group is created when either flag is true, so its existence does not
            // depend on the enforce or driver-library permissions checked inside it.
            if (assignmentOfBILayers || assignmentOfALayers)
            {
                IClientActionGroup layersActionGroup = 
                    this.ViewEnvironment.AddTreeViewNodeActionGroup(
                        ManagementStrings.Layers(), 
                        ManagementStrings.Layers());
                // Both the base-layer and the application-layer entries depend on
                // assignmentOfBILayers.
                if (assignmentOfBILayers)
                {
                    // The label (AssignBaseLayerDots) and the second string
                    // (AssignBaseLayerToACollection) differ for this entry.
                    ViewEnvironment.AddTreeViewNodeAction(
                        layersActionGroup, 
                        ManagementStrings.AssignBaseLayerDots(), 
                        ManagementStrings.AssignBaseLayerToACollection(), 
                        this.OnAssignBICollectionAction);
                    ViewEnvironment.AddTreeViewNodeAction(
                        layersActionGroup, 
                        ManagementStrings.UpdateAppLayersDots(), 
                        ManagementStrings.AssignLayerToACollection(), 
                        this.OnAssignLayerCollectionAction);
                }

                // Enforce is checked only inside the Layers block. Example: a user holding
                // EnforceBaseImageToCollection but with both earlier flags false gets no enforce
                // entry, because this whole block is skipped.
                if (UserActionPermissions.ActionPermission(
                    ViewEnvironment.ServerIP, 
                    UserActions.EnforceBaseImageToCollection))
                {
                    ViewEnvironment.AddTreeViewNodeAction(
                        layersActionGroup, 
                        ManagementStrings.EnforceAllLayers(), 
                        ManagementStrings.EnforceAllLayers(), 
                        this.OnEnforceBICollectionAction);
                }

                // The driver-library entry is also nested in the Layers block, so it follows the
                // same rule as enforce. The handler is passed without "this." but still refers to
                // the instance method.
                if (UserActionPermissions.ActionPermission(
                    ViewEnvironment.ServerIP, UserActions.SetDriverLibraryToCollection))
                {
                    ViewEnvironment.AddTreeViewNodeAction(
                        layersActionGroup, 
                        ManagementStrings.ApplyDriverLibrary(), 
                        ManagementStrings.ApplyDriverLibrary(), 
                        OnSetDriverLibraryToCollection);
                }
            }

            // Policy assignment is a top-level node action outside any group.
            if (UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.AssignPolicyToCollection))
            {
                // The "..." suffix is appended here to the AssignCvdPolicy string, whereas other
                // entries use strings that already end in dots, such as AssignBaseLayerDots.
                ViewEnvironment.AddTreeViewNodeAction(
                    ManagementStrings.AssignCvdPolicy() + "...", 
                    ManagementStrings.AssignCvdPolicyToACollection(), 
                    this.OnAssignPolicyCollectionAction);
            }

            // The device-operation group is added after policy and before delete, and it may add
            // nothing if the user lacks all four device permissions.
            AddDeviceActions();

            // Delete is the final gated entry and is preceded by its own separator.
            if (UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.ManageCollections))
            {
                AddTreeViewActionSeparator();
                ViewEnvironment.AddTreeViewNodeAction(
                    ManagementStrings.Delete(), 
                    ManagementStrings.DeleteACollection(), 
                    this.OnRemoveCollectionAction);
            }

            // This trailing separator is added regardless of which permissions the user holds.
            AddTreeViewActionSeparator();

            // The presenter comes from the base OnInitialize. The menu additions above do not
            // replace or alter the reference.
            return presenter;
        }

        /// <summary>
        /// Called when [collection program file inventory action].
        /// </summary>
        private void OnCollectionProgramFileInventoryAction()
        {
            // With no subscribers the click does nothing. Otherwise every subscriber receives the
            // freshly parsed collection id.
            if (collectionProgramFileInventoryAction != null)
            {
                collectionProgramFileInventoryAction(this.CollectionId);
            }
        }

        /// <summary>
        /// Adds the device Action-s that are specific for the CollectionCVDListView.
        /// </summary>
        private void AddDeviceActions()
        {
            // Resume and suspend are separate permissions, each mapped to its own menu entry.
            bool networkOperationsAllow = UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.ResumeDevice);
            bool networkOperationsDisallow = UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.SuspendDevice);
            bool wakeUpCvds = UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.WakeupDevice);
            bool restartCvds = UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.RestartDevice);
            // The early return prevents an empty Device Operations group when the user holds none
            // of the four permissions.
            if (!networkOperationsAllow && !networkOperationsDisallow && !wakeUpCvds && !restartCvds)
            {
                return;
            }
            
            IClientActionGroup deviceOperationsActionGroup = 
                ViewEnvironment.AddTreeViewNodeActionGroup(
                    ManagementStrings.DeviceOperations(), 
                    ManagementStrings.DeviceOperations());
            // Suspend is checked first, so it appears above Resume when both are allowed.
            if (networkOperationsDisallow)
            {
                // Suspend and Resume share one event. OnSuspendAction raises it with false and
                // OnResumeAction with true.
                ViewEnvironment.AddTreeViewNodeAction(
                    deviceOperationsActionGroup, 
                    ManagementStrings.SuspendNetworkOperations(), 
                    ManagementStrings.SuspendNetworkOperations(), 
                    this.OnSuspendAction);
            }

            if (networkOperationsAllow)
            {
                ViewEnvironment.AddTreeViewNodeAction(
                    deviceOperationsActionGroup, 
                    ManagementStrings.ResumeNetworkOperations(), 
                    ManagementStrings.ResumeNetworkOperations(), 
                    this.OnResumeAction);
            }

            if (wakeUpCvds)
            {
                // The wake-up entry uses the SyncDevice string as its label and raises
                // WakeupCollectionAction.
                ViewEnvironment.AddTreeViewNodeAction(
                    deviceOperationsActionGroup, 
                    ManagementStrings.SyncDevice(), 
                    ManagementStrings.SyncDevice(), 
                    this.OnWakeupAction);
            }

            // The separator is added whenever the group exists, even when restartCvds is false.
            // Example: with only WakeupDevice granted, the group holds the sync entry followed by
            // a separator.
            deviceOperationsActionGroup.AddSeperator();
            if (restartCvds)
            {
                // Restart is the last device entry, placed after the separator.
                ViewEnvironment.AddTreeViewNodeAction(
                    deviceOperationsActionGroup, 
                    ManagementStrings.RestartDevice(), 
                    ManagementStrings.RestartDevice(), 
                    this.OnRestartAction);
            }
        }

        /// <summary>
        /// Called when [compare action].
        /// </summary>
        private void OnCompareAction()
        {
            // Raised from the Programs group. Nothing happens while no handler is attached.
            if (this.compareCollectionAction != null)
            {
                this.compareCollectionAction(this.CollectionId);
            }
        }

        /// <summary>
        /// Adds the Actions that are specific for the CollectionCVDListView.
        /// </summary>
        /// <param name="actionGroup">
        /// The action group.
        /// </param>
        protected override void AddSpecificCollectionActions(IClientActionGroup actionGroup)
        {
            // Removing members is a context-menu entry on the list rows, not a tree node action.
            // It needs the RemoveFromCollection permission.
            if (UserActionPermissions.ActionPermission(
                ViewEnvironment.ServerIP, 
                UserActions.RemoveFromCollection))
            {
                // The entry goes into the actionGroup supplied by the base class, not into the
                // tree node's own menu.
                AddListViewItemContextMenuAction(
                    actionGroup, 
                    ManagementStrings.RemoveFromThisCollection(), 
                    this.OnRemoveFromACollectionAction);
            }
        }

        #region Private Action methods

        /// <summary>
        /// Called when [remove from a collection action].
        /// </summary>
        private void OnRemoveFromACollectionAction()
        {
            if (removeFromACollectionAction != null)
            {
                // GetSelectedDomainObjects supplies the currently selected rows. They travel with
                // the collection id so that a handler knows which members to remove from which
                // collection.
                removeFromACollectionAction(this.GetSelectedDomainObjects(), this.CollectionId);
            }
        }

        /// <summary>
        /// Called when [remove collection action].
        /// </summary>
        private void OnRemoveCollectionAction()
        {
            // Raised from the Delete tree-node entry. Asking for confirmation is left to the
            // handler, which can call ShowConfirmDeleteMessage.
            if (removeCollectionAction != null)
            {
                removeCollectionAction(this.CollectionId);
            }
        }

        /// <summary>
        /// Called when assign BI to collection action.
        /// </summary>
        private void OnAssignBICollectionAction()
        {
            // Raised by the Assign Base Layer entry in the Layers group.
            if (assignBIToCollectionAction != null)
            {
                assignBIToCollectionAction(this.CollectionId);
            }
        }

        /// <summary>
        /// Called when [assign layer to collection action].
        /// </summary>
        private void OnAssignLayerCollectionAction()
        {
            // Raised by the application-layer entry, which OnInitialize adds under the same
            // permission as the base-layer entry.
            if (assignLayerToCollectionAction != null)
            {
                assignLayerToCollectionAction(this.CollectionId);
            }
        }

        /// <summary>
        /// Called when [enforce BI collection action].
        /// </summary>
        private void OnEnforceBICollectionAction()
        {
            // Raised by Enforce All Layers. ShowConfirmEnforceBICollectionMessage is available to
            // a handler that wants a confirmation before acting.
            if (enforceBIToCollectionAction != null)
            {
                enforceBIToCollectionAction(this.CollectionId);
            }
        }

        /// <summary>
        /// Called when [set driver library to collection].
        /// </summary>
        private void OnSetDriverLibraryToCollection()
        {
            // setDriverLibraryToCollection here is the private delegate field that shares its name
            // with the event.
            if (setDriverLibraryToCollection != null)
            {
                setDriverLibraryToCollection(this.CollectionId);
            }
        }

        /// <summary>
        /// Called when [assign policy collection action].
        /// </summary>
        private void OnAssignPolicyCollectionAction()
        {
            // Raised by the top-level policy entry.
            if (assignPolicyToCollectionAction != null)
            {
                assignPolicyToCollectionAction(this.CollectionId);
            }
        }

        /// <summary>
        /// Called when [suspend action].
        /// </summary>
        private void OnSuspendAction()
        {
            // false marks the suspend direction of the shared AllowNetOperationsAction event.
            if (this.allowNetOperationsAction != null)
            {
                this.allowNetOperationsAction(this.CollectionId, false);
            }
        }

        /// <summary>
        /// Called when [resume action].
        /// </summary>
        private void OnResumeAction()
        {
            // true marks the resume direction of the same event used by OnSuspendAction.
            if (this.allowNetOperationsAction != null)
            {
                this.allowNetOperationsAction(this.CollectionId, true);
            }
        }
        
        /// <summary>
        /// Called when [wakeup action].
        /// </summary>
        private void OnWakeupAction()
        {
            // Raised by the sync entry in the Device Operations group.
            if (this.wakeupCollectionAction != null)
            {
                this.wakeupCollectionAction(this.CollectionId);
            }
        }

        /// <summary>
        /// Called when [restart action].
        /// </summary>
        public void OnRestartAction()
        {
            // Unlike the other handlers this one is public, so code outside the class can also
            // trigger a restart event for the current collection.
            if (this.restartCollectionAction != null)
            {
                this.restartCollectionAction(this.CollectionId);
            }
        }

        #endregion

        /// <summary>
        /// Occurs when [edit action].
        /// </summary>
        public event Action EditAction;

        /// <summary>
        /// Called when [edit collection info action].
        /// </summary>
        private void OnEditCollectionInfoAction()
        {
            // EditAction is a field-like event, so the compiler generates its accessors instead of
            // the hand-written loops above, and it carries no collection id.
            if (EditAction != null)
            {
                EditAction();
            }
        }

        /// <summary>
        /// Asks the user to confirm entire CVD Collection enforce of the layers.
        /// </summary>
        /// <returns>
        /// True - the user clicked Yes, false - otherwise.
        /// </returns>
        public bool ShowConfirmEnforceBICollectionMessage()
        {
            // The snap-in is cast to IManagementConsole for its dialog helper. The returned bool
            // is the user's answer and is passed straight back to the caller.
            return ((IManagementConsole)this.SnapIn).ShowConfirmActionMessage(
                ManagementStrings.YouAreAboutToEnforceAllLayersToAllCvdsInTheCollection(), 
                ManagementStrings.EnforceAllLayers());
        }

        /// <summary>
        /// Creates the edit collection window.
        /// </summary>
        /// <param name="collection">
        /// The collection info.
        /// </param>
        /// <returns>
        /// Returns the edit collection window.
        /// </returns>
        public IAddCollectionWindow CreateEditCollectionWindow(CollectionInfo collection)
        {
            // A null Filter selects the static-collection editor. Example: a collection whose
            // Filter is set opens CreateAddCollectionWindow instead, preloaded with that
            // collection.
            if (collection.Filter == null)
            {
                return ClientEnvironment.FormFactory.CreateEditStaticCollectionWindow(collection);
            }

            return ClientEnvironment.FormFactory.CreateAddCollectionWindow(collection);
        }

        /// <summary>
        /// Renames the view to the specified collection name and renames the tree view nodes.
        /// </summary>
        /// <param name="collectionName">
        /// The collection name.
        /// </param>
        public void RenameView(string collectionName)
        {
            // Only the tree node's display name changes here. Other nodes are not touched by this
            // method.
            ViewEnvironment.NodeDisplayName = collectionName;
        }

        /// <summary>
        /// Shows the empty collection message.
        /// </summary>
        public void ShowEmptyCollectionMessage()
        {
            ((IManagementConsole)this.SnapIn).ShowErrorDialog(
                ManagementStrings.CollectionIsEmpty(), 
                ManagementStrings.Failed());
        }

        /// <summary>
        /// Shows the confirm delete message.
        /// </summary>
        /// <param name="collectionName">
        /// Name of the collection.
        /// </param>
        /// <returns>
        /// Returns if the user confirmes the delete of the collection.
        /// </returns>
        public bool ShowConfirmDeleteMessage(string collectionName)
        {
            // Delegates to the shared ShowConfirmRemoveMessage with the collection name and fixed
            // arguments 1 and null, and returns its result.
            return ShowConfirmRemoveMessage(collectionName, 1, null);
        }

        /// <summary>
        /// Rebuilds the collection three.
        /// </summary>
        /// <param name="collections">
        /// The collections.
        /// </param>
        public void RebuildCollectionTree(IList<CollectionInfo> collections)
        {
            // The list is copied into a new List before it is passed on, so the tree presenter
            // works on its own list instance. Collection objects are shared, not cloned. The
            // rebuild targets this view's ServerIP.
            ViewEnvironment.Snapin.Loader.TreePresenter.RebuildCollectionTree(
                new List<CollectionInfo>(collections), this.ServerIP);
        }
    }
}
