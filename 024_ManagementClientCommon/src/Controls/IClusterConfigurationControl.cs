/*
 * View contract for the cluster configuration dialog. Most settings are string properties that the
 * presenter reads and writes, and buttons appear as parameterless events. OnCommit and
 * OnValueChanged carry an untyped object. SetOkEnable and SetLoading let the presenter gate the
 * dialog. A nested license control and a bandwidth-limit list refresh are reached through their
 * own members.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    /// <summary>
    /// UsmtState is stored as a short and has explicit values from 0 to 2, so each member keeps its
    /// number even if the members are reordered.
    /// </summary>
    public enum UsmtState : short
    {
        Missing = 0, Imported = 1, StorageUnavailable = 2
    }

    public interface IClusterConfigurationControl
    {
        event Action<object> OnCommit;

        event Action<object> OnValueChanged;

        void SetOkEnable(bool enable);

        void SetLoading(bool loading);

        string ErrorMessage { set; }

        int MaxSnapshotValue { set; }

        /// <summary>
        /// There is one update method per Windows generation. Each takes the new UsmtState together
        /// with the UsmtInfo for that generation.
        /// </summary>
        void UpdateUsmtStateForWin7(UsmtState newState, UsmtInfo usmtInfo);

        void UpdateUsmtStateForWin8(UsmtState newState, UsmtInfo usmtInfo);

        void UpdateUsmtStateForWin10(UsmtState newState, UsmtInfo usmtInfo);

        /// <summary>
        /// These settings are typed as string even where their names suggest numbers or on/off
        /// flags. No numeric type is enforced through these members, so any conversion has to
        /// happen outside this interface.
        /// </summary>
        string ArchiveHourlyMaxSnapshots { get; set; }

        string ArchiveDailyMaxSnapshots { get; set; }

        string ArchiveWeeklyMaxSnapshots { get; set; }

        string ArchiveMonthlyMaxSnapshots { get; set; }

        string CriticalServerUsedDiskThresholdPrecentage { get; set; }

        string CvdSizeWarningThresholdMBs { get; set; }

        string HorizonViewLayerConcurrencyLimit { get; set; }

        string ReadDiskSpaceIntervalsSeconds { get; set; }

        string WarningServerUsedDiskThresholdPrecentage { get; set; }

        string WebAccessEnabled { get; set; }

        string WebAccessUrl { get; set; }

        string WebAccessActivationMessage { get; set; }

        string ServiceFilesVolume { get; set; }

        string CvdAutoCreationEnabled { get; set; }

        string CvdAutoCreationPolicy { get; set; }

        string CvdAutoCreationMessage { get; set; }

        string JoinDomainAccountUser { get; set; }

        string JoinDomainAccountPassword { get; set; }

        string BrDefaultCacheSize { get; set; }

        string BrDefaultMaxConnections { get; set; }

        string BrProximityMs { get; set; }

        string BrUseAdSites { get; set; }

        string BrNoFallbackToServer { get; set; }

        string GatewayAuthenticationMessage { get; set; }

        string EnableCustomGatewayLogonMessage { get; set; }

        IMirageLicenseControl LicenseControl { get; }

        event Action MoveServiceFilesVolume;

        event Action ChangeDefaultUploadPolicy;

        event Action ImportUsmt;

        event Action ImportBandwidthLimits;

        event Action ExportBandwidthLimits;

        event Action SampleBandwidthLimits;

        event Action CloseAndClean;

        void ShowWarningMessage(string title, string description);

        bool ShowOkCancelMessage(string title, string description);

        void RefreshBandwidthLimitsView(IList<SubnetBandwidthLimitInfoWithUsage> rulesList);
    }
}
