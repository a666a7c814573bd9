/*
 * View contract for a list of assignment compatibility results. Results are added, read back,
 * counted, cleared and refreshed. Each of the three approve buttons raises its own event, which
 * carries a result list.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface IAssignValidationControl
    {
        void AddValidationResult(IList<AssignmentCompatibilityValidationResult> validationResults);
        IList<AssignmentCompatibilityValidationResult> GetValidationResult();

        int Count { get; }

        void ClearValidationResult();

        event Action OnValidationSelectionChanged;

        void FinishedAssignmentValidation(int total);

        void RefreshValidationsList();

        IList<AssignmentCompatibilityValidationResult> GetValidationsSelection();

        /// <summary>
        /// The three Enabled properties can be both read and set, so a presenter can switch the
        /// force and unforce buttons on or off at any time, such as after a selection change.
        /// </summary>
        bool ForceAssignEnabled { get; set; }
        bool ForceAssignAllEnabled { get; set; }
        bool UnforceAssignEnabled { get; set; }

        event Action<IList<AssignmentCompatibilityValidationResult>> OnUnforceApproveButtonOnClick;
        event Action<IList<AssignmentCompatibilityValidationResult>> OnForceApproveButtonOnClick;
        event Action<IList<AssignmentCompatibilityValidationResult>> OnForceApproveAllButtonOnClick;

        bool IsDeviceValidator {set;}
    }
}
