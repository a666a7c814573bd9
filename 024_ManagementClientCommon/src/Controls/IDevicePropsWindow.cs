/*
 * Device properties window. A single Init call supplies the device, its characteristics, agent
 * details, AD groups and a program-files flag.
 */
using System.Collections.Generic;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Controls
{
    public interface IDevicePropsWindow : IManagementWindow
    {
        void Init(ContainerInfo device, ContainerCharacteristics characteristics, AgentInformation agentInfo, bool showProgramFiles, IList<AdGroupInfo> groupList);
    }
}
