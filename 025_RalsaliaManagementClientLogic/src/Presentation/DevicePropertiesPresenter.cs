/*
 * Shows a properties dialog for one container. Show uses ASyncInvoke to fetch the container's
 * characteristics, agent information, general info and AD groups. Its second action then fills the
 * window with those four results and the showProgramFiles flag, and opens it as a dialog.
 */
using System.Collections.Generic;
using Management.ClientCommon.Controls;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;


namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class DevicePropertiesPresenter : AbstractPresenter, IDevicePropertiesPresenter
    {
        private readonly IManagementApi api;
        private readonly IDevicePropsWindow window;
        private readonly ContainerId containerId;
        private readonly bool showProgramFiles;

        public DevicePropertiesPresenter(string serverIP, IManagementSnapin snapin, IManagementApi managementApi, IDevicePropsWindow window, ContainerId containerId, bool showProgramFiles)
            : base(serverIP, snapin)
        {
            this.api = managementApi;
            this.window = window;
            this.containerId = containerId;
            this.showProgramFiles = showProgramFiles;
        }

        public void Show()
        {
            // These locals sit outside the lambdas so the fetching action can fill them and the
            // display action can read them. The four API calls run one after another on the same
            // containerId.
            ContainerCharacteristics characteristics = null;
            AgentInformation agentInformation = null;
            ContainerInfo info = null;
            IList<AdGroupInfo> groupList = null;

            ASyncInvoke(() =>
                            {
                                characteristics = api.GetContainerCharacteristics(containerId);
                                agentInformation = api.GetContainerAgentInfo(containerId);
                                info = api.GetContainerInfo(containerId);
                                groupList = api.ListAdGroups(containerId);
                            },
            () => { ShowProperties(info, characteristics, agentInformation, groupList); });
        }

        private void ShowProperties(ContainerInfo device, ContainerCharacteristics characteristics, AgentInformation information, IList<AdGroupInfo> groupList)
        {
            // Init is called before ShowDialog, so the window has its data when it opens.
            window.Init(device, characteristics, information, showProgramFiles, groupList);
            this.snapin.ShowDialog(window);
        }
    }
}
