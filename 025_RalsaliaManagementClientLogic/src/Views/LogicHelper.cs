/*
 * Decides whether actions on selected containers are enabled. Callers describe the selection with
 * a FoundDevicesStates, which records the pending and suspended states found in it. They pass it,
 * with the selection size or list, to ActionEnabler.EnableAction, which writes the result onto the
 * wrapped IClientAction. Each subclass only sets, in its constructor, whether the action needs
 * exactly one item and which pending states it accepts; the shared rules live in the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    #region common classes

    /// <summary>
    /// Summary of the selection that ActionEnabler reads; every flag starts false until the caller
    /// sets it.
    /// </summary>
    internal class FoundDevicesStates
    {
        /// <summary>
        ///   Gets or sets a flag indicating whether a suspended container was found in the selected items.
        /// </summary>
        public bool FoundSuspendedContainer { get; set; }

        /// <summary>
        ///   Gets or sets a flag indicating whether a container pending activation was found in the selected items.
        /// </summary>
        public bool FoundPendingActivationDevices { get; set; }

        /// <summary>
        ///   Gets or sets a flag indicating whether a container pending authentication was found in the selected items.
        /// </summary>
        public bool FoundPendingAuthenticationDevices { get; set; }

        /// <summary>
        ///   Gets or sets a flag indicating whether a container pending CVD creation was found in the selected items.
        /// </summary>
        public bool FoundPendingCvdCreationDevices { get; set; }

        /// <summary>
        ///   Gets or sets a flag indicating whether a container pending restore was found in the selected items.
        /// </summary>
        public bool FoundPendingRestoreDevices { get; set; }
    }

    /// <summary>
    /// An action is enabled only when four checks all pass. No suspended container was found. At
    /// least one found pending state is one the action accepts. No found pending state is one it
    /// rejects. The selection size fits. So when none of the four pending states is found, the
    /// inclusion check fails and every subclass is disabled.
    /// </summary>
    internal abstract class ActionEnabler
    {
        /// <summary>
        /// May be null, in which case both EnableAction overloads return without doing anything.
        /// </summary>
        private readonly global::Management.ClientCommon.IClientAction clientAction;

        /// <summary>
        /// True requires exactly one selected item; false requires at least one.
        /// </summary>
        protected bool EnableAsSingleSelectionAction { get; set; }

        /// <summary>
        /// Each flag pairs with the FoundPending property of the same state: true lets that state
        /// count toward inclusion, and false makes it an exclusion.
        /// </summary>
        protected bool EnableForPendingActivationDevices { get; set; }
        protected bool EnableForPendingAuthenticationDevices { get; set; }
        protected bool EnableForPendingCvdCreationDevices { get; set; }
        protected bool EnableForPendingRestoreDevices { get; set; }

        protected ActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
        {
            this.clientAction = clientAction;
        }

        /// <summary>
        /// Example for ForceUploadActionEnabler, which needs a single item and accepts activation,
        /// authentication and restore. Size 1 with only FoundPendingActivationDevices set gives
        /// inclusion true and exclusion false, so the action is enabled. If
        /// FoundPendingCvdCreationDevices is also set, exclusion becomes true and it is disabled.
        /// Size 2 disables it either way.
        /// </summary>
        public void EnableAction(int selectionSize, FoundDevicesStates ds)
        {
            if (clientAction != null)
            {
                bool enabled = (!ds.FoundSuspendedContainer) && IsTrueOnInclusion(ds) && !IsTrueOnExclusion(ds);

                if (EnableAsSingleSelectionAction)
                {
                    enabled &= (selectionSize == 1);
                }
                else
                {
                    enabled &= (selectionSize > 0);
                }

                clientAction.Enabled = enabled;
            }
        }

        /// <summary>
        /// Same rules as the other overload, plus a per-item predicate that must hold for every
        /// selected container. Enabled is written several times on the action while the result
        /// builds up, and an empty list disables it in either selection mode.
        /// </summary>
        public void EnableAction(IList<ContainerInfo> selected, Func<ContainerInfo, bool> enabled, FoundDevicesStates ds)
        {
            if (clientAction == null)
            {
                return;
            }

            clientAction.Enabled = true;

            if (EnableAsSingleSelectionAction)
            {
                clientAction.Enabled &= (selected.Count == 1);
            }
            else
            {
                clientAction.Enabled &= (selected.Count > 0);
            }

            clientAction.Enabled &= !ds.FoundSuspendedContainer;


            clientAction.Enabled &= IsTrueOnInclusion(ds) && !IsTrueOnExclusion(ds);

            // The predicate runs only after the other checks pass, so it is never evaluated for a
            // selection already rejected.
            if (clientAction.Enabled)
            {
                clientAction.Enabled &= selected.All(enabled);
            }
        }

        /// <summary>
        /// OR of the accepted states that were found; false when none of them was.
        /// </summary>
        private bool IsTrueOnInclusion(FoundDevicesStates ds)
        {
            bool on = false;

            on |= EnableForPendingActivationDevices && ds.FoundPendingActivationDevices;
            on |= EnableForPendingAuthenticationDevices && ds.FoundPendingAuthenticationDevices;
            on |= EnableForPendingCvdCreationDevices && ds.FoundPendingCvdCreationDevices;
            on |= EnableForPendingRestoreDevices && ds.FoundPendingRestoreDevices;

            return on;
        }

        /// <summary>
        /// OR of found states this action does not accept; any one of them disables the action.
        /// </summary>
        private bool IsTrueOnExclusion(FoundDevicesStates ds)
        {
            bool off = false;
            off |= !EnableForPendingActivationDevices && ds.FoundPendingActivationDevices;
            off |= !EnableForPendingAuthenticationDevices && ds.FoundPendingAuthenticationDevices;
            off |= !EnableForPendingCvdCreationDevices && ds.FoundPendingCvdCreationDevices;
            off |= !EnableForPendingRestoreDevices && ds.FoundPendingRestoreDevices;
            return off;
        }
    }

    #endregion

    /// <summary>
    /// Single selection that accepts only pending restore, so any other found pending state
    /// disables it.
    /// </summary>
    internal class RestoreActionEnabler : ActionEnabler
    {
        public RestoreActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
            : base(clientAction)
        {
            EnableAsSingleSelectionAction = true;
            EnableForPendingRestoreDevices = true;
        }
    }

    /// <summary>
    /// Single selection that accepts every pending state except CVD creation.
    /// </summary>
    internal class ForceUploadActionEnabler : ActionEnabler
    {
        public ForceUploadActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
            : base(clientAction)
        {
            EnableForPendingRestoreDevices = true;
            EnableAsSingleSelectionAction = true;
            EnableForPendingActivationDevices = true;
            EnableForPendingAuthenticationDevices = true;
        }
    }

    /// <summary>
    /// Any selection size; accepts activation, authentication and CVD creation but not restore.
    /// </summary>
    internal class RejectActionEnabler : ActionEnabler
    {
        public RejectActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
            : base(clientAction)
        {
            EnableForPendingActivationDevices = true;
            EnableForPendingAuthenticationDevices = true;
            EnableForPendingCvdCreationDevices = true;
        }
    }

    /// <summary>
    /// Single selection with the same accepted states as RejectActionEnabler.
    /// </summary>
    internal class CaptureBaseImageActionEnabler : ActionEnabler
    {
        public CaptureBaseImageActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
            : base(clientAction)
        {
            EnableAsSingleSelectionAction = true;
            EnableForPendingActivationDevices = true;
            EnableForPendingAuthenticationDevices = true;
            EnableForPendingCvdCreationDevices = true;
        }
    }

    /// <summary>
    /// Accepts all four pending states, so its exclusion check can never be true; any selection
    /// size.
    /// </summary>
    internal class CompareProgramsWithLayersActionEnabler : ActionEnabler
    {
        public CompareProgramsWithLayersActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
            : base(clientAction)
        {
            EnableForPendingActivationDevices = true;
            EnableForPendingAuthenticationDevices = true;
            EnableForPendingCvdCreationDevices = true;
            EnableForPendingRestoreDevices = true;
        }
    }

    /// <summary>
    /// Same settings as RejectActionEnabler: any size; activation, authentication and CVD creation
    /// accepted.
    /// </summary>
    internal class AssignNewActionEnabler : ActionEnabler
    {
        public AssignNewActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
            : base(clientAction)
        {
            EnableForPendingActivationDevices = true;
            EnableForPendingAuthenticationDevices = true;
            EnableForPendingCvdCreationDevices = true;
        }
    }

    /// <summary>
    /// Same settings as AssignNewActionEnabler.
    /// </summary>
    internal class AssignRefActionEnabler : ActionEnabler
    {
        public AssignRefActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
            : base(clientAction)
        {
            EnableForPendingActivationDevices = true;
            EnableForPendingAuthenticationDevices = true;
            EnableForPendingCvdCreationDevices = true;
        }
    }

    /// <summary>
    /// Any selection size; accepts only pending activation and pending authentication.
    /// </summary>
    internal class DeviceProvisioningActionEnabler : ActionEnabler
    {
        public DeviceProvisioningActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
            : base(clientAction)
        {
            EnableForPendingActivationDevices = true;
            EnableForPendingAuthenticationDevices = true;
        }
    }

    /// <summary>
    /// Same settings as CaptureBaseImageActionEnabler: single selection; restore rejected.
    /// </summary>
    internal class HardwareRefreshActionEnabler : ActionEnabler
    {
        public HardwareRefreshActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
            : base(clientAction)
        {
            EnableAsSingleSelectionAction = true;
            EnableForPendingActivationDevices = true;
            EnableForPendingAuthenticationDevices = true;
            EnableForPendingCvdCreationDevices = true;
        }
    }

    /// <summary>
    /// Same settings as HardwareRefreshActionEnabler.
    /// </summary>
    internal class DisasterRecoveryActionEnabler : ActionEnabler
    {
        public DisasterRecoveryActionEnabler(global::Management.ClientCommon.IClientAction clientAction)
            : base(clientAction)
        {
            EnableAsSingleSelectionAction = true;
            EnableForPendingActivationDevices = true;
            EnableForPendingAuthenticationDevices = true;
            EnableForPendingCvdCreationDevices = true;
        }
    }


}
