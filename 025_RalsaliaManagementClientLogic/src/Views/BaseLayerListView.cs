/*
 * Shows only layers whose base-image layer type equals 0. For users with the ViewBaseImages
 * permission on the current server, it also adds context-menu actions to compare programs with
 * layers and to create a reference CVD from a layer. The filter is set before base initialization,
 * the actions are added after it, and the base presenter is returned.
 */
using Management.ClientCommon;
using System;
using System.Linq;

using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Controllers;
using Ralsalia.Management.Common;
using ManagementStrings = Ralsalia.Common.ManagementStrings;
using Action = System.Action;

namespace Ralsalia.Management.ClientLogic.Views
{
    [ViewRepresentation(typeof(BaseImageInfo))]
    public class BaseLayerListView : LayerListView
    {
        public override global::Management.ClientCommon.Presenters.IPresenter OnInitialize()
        {
            // Type 0 here and type 1 in AppLayerListView split the same layer data between two
            // views.
            DefaultApplicationFilter = FilterExpressions.And(
                   new FilterDescription(ElementProperties.BASE_IMAGE_LAYER_TYPE, QueryFilterOperator.Eq, 0));
            global::Management.ClientCommon.Presenters.IPresenter presenter = base.OnInitialize();
            // The compare and create-reference actions are added only when the user holds layer
            // view permission on this server.
            if (UserActionPermissions.ActionPermission(this.ViewEnvironment.ServerIP, UserActions.ViewBaseImages))
            {
                // The two action fields are assigned only inside this branch, so they stay unset
                // when the permission check fails.
                this.programFileDiffAction = this.AddListViewItemContextMenuAction(Ralsalia.Common.ManagementStrings.CompareProgramsWithLayers(), new Action(this.OnProgramFileDiffAction));
                // Puts a separator in the selection actions between the compare action and the
                // create-reference action.
                this.AddSelectionActionSeparator();
                this.createReferenceCvdFromBIAction = this.AddListViewItemContextMenuAction(Ralsalia.Common.ManagementStrings.CreateReferenceCVDFromLayerDots(), new Action(this.OnCreateReferenceCvdFromBI));
            }
            
            return presenter;
        }
    }
}
