/*
 * Relays validation results between callers and an assignment-validation control, and keeps the
 * control's force, unforce and force-all buttons consistent with the current selection. The
 * control is the only store of results: adding, reading, counting and clearing all pass straight
 * through to it. When the control reports a selection change or a button click, the presenter
 * recomputes the button states and then raises SelecctionChanged to its own listeners. After a
 * force or unforce click, each affected result is changed in place, the list is refreshed, and the
 * same selection handling runs again so the buttons match the new statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Ralsalia.Management.Common;
using Ralsalia.Management.ClientLogic.Views;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class AssignValidationPresenter : AbstractPresenter, IAssignValidationPresenter
    {
        /// <summary>
        /// Both the source of the selection and button events and the owner of all result data; the
        /// presenter keeps no copy of the results.
        /// </summary>
        private readonly IAssignValidationControl assignValidationControl;

        /// <summary>
        /// Raised after the button states have been recomputed, on every selection change and again
        /// after each force or unforce action.
        /// </summary>
        public event Action SelecctionChanged;

        public AssignValidationPresenter(string serverIP, IManagementSnapin snapin,
                                         IAssignValidationControl assignValidationControl) : base(serverIP, snapin)
        {
            this.assignValidationControl = assignValidationControl;
            this.assignValidationControl.OnValidationSelectionChanged += ValidationSelectionChanged;
            this.assignValidationControl.OnForceApproveButtonOnClick += ForceAssignClicked;
            this.assignValidationControl.OnUnforceApproveButtonOnClick += UnforceAssignClicked;
            this.assignValidationControl.OnForceApproveAllButtonOnClick += ForceAssignAllClicked;
        }

        public void AddValidationResult(IList<AssignmentCompatibilityValidationResult> validationResults)
        {
            this.assignValidationControl.AddValidationResult(validationResults);
        }

        public IList<AssignmentCompatibilityValidationResult> GetValidationResult()
        {
            return this.assignValidationControl.GetValidationResult();
        }

        public int Count
        {
            get { return this.assignValidationControl.Count; }
        }

        public void ClearValidationResult()
        {
            this.assignValidationControl.ClearValidationResult();
        }

        public void FinishedAssignmentValidation(int total)
        {
            this.assignValidationControl.FinishedAssignmentValidation(total);
        }

        private void ValidationSelectionChanged()
        {
            // Buttons are updated before listeners are notified, so a listener that reads the
            // control sees the final enabled states.
            MaintainButtons();
            OnSelectionChanged();
        }

        /// <summary>
        /// With nothing selected all three buttons are disabled. Force-all is enabled only when no
        /// result anywhere in the list is Passed.
        /// </summary>
        private void MaintainButtons()
        {
            IList<AssignmentCompatibilityValidationResult> validationResults =
                this.assignValidationControl.GetValidationsSelection();

            if (validationResults.Count == 0)
            {
                this.assignValidationControl.ForceAssignEnabled = false;
                this.assignValidationControl.UnforceAssignEnabled = false;
                this.assignValidationControl.ForceAssignAllEnabled = false;
                return;
            }

            bool forceEnabled = true;
            bool unforceEnabled = true;

            // Both buttons are switched on first; the statements below either turn them off on a
            // Passed result or overwrite them with the computed values.
            this.assignValidationControl.ForceAssignEnabled = true;
            this.assignValidationControl.UnforceAssignEnabled = true;
            // This checks the whole list, not the selection: with results [Failed, Passed] and
            // only Failed selected, force-all stays disabled.
            this.assignValidationControl.ForceAssignAllEnabled = this.assignValidationControl.GetValidationResult().All(
                x => x.Status != AssignmentCompatibilityValidationResult.ValidationCode.Passed);
            // The first selected status is the reference for the uniformity check, so the
            // selection cannot be empty here; the early return above guarantees that.
            AssignmentCompatibilityValidationResult.ValidationCode firstSelectionCode = validationResults[0].Status;

            bool sameStatus = true;
            foreach (AssignmentCompatibilityValidationResult validationResult in validationResults)
            {
                // Any Passed result in the selection disables force and unforce and returns early,
                // skipping the same-status check.
                if (validationResult.Status == AssignmentCompatibilityValidationResult.ValidationCode.Passed)
                {
                    // At least one approved assignment should disable easy approval mode.
                    this.assignValidationControl.ForceAssignEnabled = false;
                    this.assignValidationControl.UnforceAssignEnabled = false;
                    return;
                }

                sameStatus = sameStatus &&
                             (firstSelectionCode == validationResult.Status);
            }

            // A uniform selection enables only the action that would change it: all Ignored allows
            // only unforce, any other shared status allows only force. Mixed selections keep both
            // enabled.
            if (sameStatus)
            {
                // Trace: selection [Ignored, Ignored] gives forceEnabled false and unforceEnabled
                // true; selection [Failed, Ignored] leaves both true.
                if (firstSelectionCode == AssignmentCompatibilityValidationResult.ValidationCode.Ignored)
                {
                    forceEnabled = false;
                }
                else
                {
                    unforceEnabled = false;
                }
            }

            this.assignValidationControl.ForceAssignEnabled = forceEnabled;
            this.assignValidationControl.UnforceAssignEnabled = unforceEnabled;
        }

        private void ForceAssignClicked(IList<AssignmentCompatibilityValidationResult> validationResults)
        {
            Force(validationResults, true);
        }

        private void UnforceAssignClicked(IList<AssignmentCompatibilityValidationResult> validationResults)
        {
            Force(validationResults, false);
        }

        /// <summary>
        /// Passed results are filtered out, so only non-approved results are forced.
        /// </summary>
        private void ForceAssignAllClicked(IList<AssignmentCompatibilityValidationResult> validationResults)
        {
            Force(
                validationResults.Where(x => x.Status != AssignmentCompatibilityValidationResult.ValidationCode.Passed).ToList(),
                true);
        }

        private void Force(IEnumerable<AssignmentCompatibilityValidationResult> validationResults, bool force)
        {
            // Each result is changed in place through its own Force call; the presenter does not
            // compute the new status itself.
            foreach (AssignmentCompatibilityValidationResult validationResult in validationResults)
            {
                validationResult.Force(force);
            }
            // The list is refreshed first so the changed statuses are shown, then the button
            // states are recomputed from those same changed results.
            this.assignValidationControl.RefreshValidationsList();
            ValidationSelectionChanged();
        }

        private void OnSelectionChanged()
        {
            // The null check covers the case where nobody has subscribed to the event.
            if (SelecctionChanged != null)
            {
                SelecctionChanged();
            }
        }
    }
}
