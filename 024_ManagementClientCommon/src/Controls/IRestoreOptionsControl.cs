/*
 * Restore option chooser. Init supplies the CVD, container, title and wizard mode. The chosen
 * RestoreOption is read back or reported through RestoreOptionChanged.
 */
using System;
using Management.ClientCommon.Presenters;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    /// <summary>
    /// Seven restore choices with no explicit values, so they are numbered from 0 in the order
    /// declared.
    /// </summary>
    public enum RestoreOption
    {
        Overwrite,
        BILess,
        BILessUOnly,
        CrossOsRevert,
        WithNaming,
        WithDomainInfo,
        WithDomainInfoAndMachineName
    }

    public interface IRestoreOptionsControl
    {
        event Action<RestoreOption> RestoreOptionChanged;
        void Init(ManagementCvdInfo cvdInfo, ContainerInfo containerInfo, string title, RebaseWizardMode mode);
        RestoreOption RestoreOption { get; }
        bool AllDisabled { get; }
    }
}
