/*
 * Presents the local-to-web-access user bindings of one CVD and writes edits back. The control
 * raises an edit event. The handler sends the changed binding to the API and reloads the whole
 * list in the background, then pushes that list into the control.
 */
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic
{
    public class CvdUserBindingControlPresenter : AbstractPresenter, ICvdUserBindingControlPresenter
    {
        private readonly IManagementApi api;
        private readonly ICvdUserBindingControl cvdUserBindingControl;
        private readonly ManagementCvdInfo cvd;

        public CvdUserBindingControlPresenter(string serverIP, IManagementSnapin snapin, IManagementApi api, ICvdUserBindingControl cvdUserBindingControl, ManagementCvdInfo cvd)
            : base(serverIP, snapin)
        {
            this.api = api;
            this.cvdUserBindingControl = cvdUserBindingControl;
            this.cvd = cvd;

            // Subscribing here sends every web access user edit made in the control to the handler
            // below without any further setup.
            cvdUserBindingControl.EditWebAccessUser += CvdUserBindingControlEditWebAccessUser;
        }

        public void SetCvdUsersBinding(IList<CvdUserBinding> data)
        {
            cvdUserBindingControl.SetCvdUsersBinding(data);
        }

        private void CvdUserBindingControlEditWebAccessUser(CvdUserBinding item, string newUserName)
        {
            // Shared by both lambdas. The background step fills it from ListCvdUsers and the
            // foreground step hands it to the control, so the control shows the server's list
            // after the update rather than a locally edited copy.
            IList<CvdUserBinding> userBindings = null;
            ASyncInvoke(() =>
            {
                api.UpdateCvdUser(cvd.PvdId, new CvdUserBinding
                {
                    LocalUser = item.LocalUser,
                    LocalUserSid = item.LocalUserSid,
                    WebAccessUser = newUserName
                });
                userBindings = api.ListCvdUsers(cvd.PvdId);
            },
                    () => cvdUserBindingControl.SetCvdUsersBinding(userBindings));
        }
    }
}
