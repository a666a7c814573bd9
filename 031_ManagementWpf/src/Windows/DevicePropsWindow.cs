using System.Collections.Generic;
using System.Windows;
using Management.ClientCommon.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// Read-only properties of a device.
    /// </summary>
    public class DevicePropsWindow : Window, IDevicePropsWindow
    {
        private readonly DevicePropsControl control = new DevicePropsControl();

        public DevicePropsWindow()
        {
            Style = MirageResourceDictionary.WindowStyle;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Width = 650;
            Height = 550;
            Content = control;
        }

        public void Init(ContainerInfo device, ContainerCharacteristics characteristics, AgentInformation agentInfo, bool showProgramFiles, IList<AdGroupInfo> groupList)
        {
            control.Init(device, characteristics, agentInfo, showProgramFiles, groupList);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = ManagementStrings.DeviceProperties();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, Title);
            MirageResourceDictionary.CollapseButtonsPanel(GetTemplateChild, true);
        }
    }
}
