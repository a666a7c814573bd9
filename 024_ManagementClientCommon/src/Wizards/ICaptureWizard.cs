/*
 * Capture wizard contract that extends the base capture wizard with pending, base image, upload
 * policy and reference CVD list controls. UseEmptyBI is read-only. The reference CVD choice is set
 * by SetCreateReferenceCvd and queried through UseExistingCVD.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon.Controls;
using Ralsalia.Common.SerializedObjects;
namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// ICaptureWizard        
    /// </summary>
    public interface ICaptureWizard : IBaseCaptureWizard, IWizardWindow, Windows.IManagementWindow
    {
        event PageEventHandler BITypeSelectionChanged;
        event Action OnLoad;

        bool UseEmptyBI { get; }

        void SetCreateReferenceCvd();
        bool UseExistingCVD();

        IDataListContainerControl PendingListViewControl { get; }

        IDataListContainerControl BaseImageListViewControl { get; }

        IDataListContainerControl UploadPolicyListViewControl { get; }

        IDataListContainerControl ReferenceCVDListViewControl { get; }

        /// <summary>
        /// Receives all device data in one call, including the group list and whether program files
        /// are shown.
        /// </summary>
        void InitDevicePropertiesControl(ContainerInfo container, ContainerCharacteristics characteristics, AgentInformation agentInformation, bool showProgramFiles, IList<AdGroupInfo> groupList);
    }
}
