namespace Ralsalia.Management.ClientLogic.Presentation
{
    using System.Collections.Generic;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Controls;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon.Wizards;

    using Ralsalia.Management.Common;

    /// <summary>
    /// The Base image creation/delete/assignment validation page presenter.
    /// </summary>
    public class ValidationPagePresenter : AbstractPresenter, IValidationPagePresenter
    {
        /// <summary>
        /// The validation page.
        /// </summary>
        private readonly IBIAssignmentValidationPage validationPage;

        /// <summary>
        /// The validation list presenter.
        /// </summary>
        private readonly IAssignValidationPresenter assignValidationPresenter;

        /// <summary>
        /// The number of selected cvds.
        /// </summary>
        private int numOfSelectedCvds;

        /// <summary>
        /// The validation view previous button state.
        /// </summary>
        private readonly bool validationPageBackButtonInitallyEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidationPagePresenter"/> class.
        /// </summary>
        /// <param name="serverIP">
        /// The server ip.
        /// </param>
        /// <param name="snapin">
        /// The snapin.
        /// </param>
        /// <param name="biValidationPage">
        /// The validation wizard page.
        /// </param>
        /// <param name="validationControl">
        /// The validation control.
        /// </param>
        public ValidationPagePresenter(string serverIP, IManagementSnapin snapin, IBIAssignmentValidationPage biValidationPage, IAssignValidationControl validationControl)
            :
                base(serverIP, snapin)
        {
            this.validationPage = biValidationPage;
            // The assignment list presenter is created here, and its selection changes drive the
            // wizard buttons through MaintainButtons.
            this.assignValidationPresenter = global::Management.ClientCommon.ClientEnvironment.CreateAssignValidationPresenter(
                snapin, serverIP, validationControl);

            assignValidationPresenter.SelecctionChanged += this.MaintainButtons;
            // Recorded once at construction; the Prev button is only toggled later if it was
            // enabled at the start, so a page that began with Prev disabled keeps it disabled.
            validationPageBackButtonInitallyEnabled = validationPage.PrevButtonEnabled ?? false;

        }

        /// <summary>
        /// The clear validations.
        /// </summary>
        public void ClearValidations()
        {
            // Resets the running total that AddValidations accumulates, so results from an earlier
            // run do not count.
            numOfSelectedCvds = 0;
            assignValidationPresenter.ClearValidationResult();

            // disable the next and prev  button
            validationPage.NextButtonEnabled = false;
            if (validationPageBackButtonInitallyEnabled)
            {
                validationPage.PrevButtonEnabled = false;
            }

        }

        /// <summary>
        /// The maintain next button.
        /// </summary>
        private void MaintainButtons()
        {
            if (validationPageBackButtonInitallyEnabled)
            {
                validationPage.PrevButtonEnabled = true;
            }
            // Next is enabled whenever at least one item can still be assigned.
            validationPage.NextButtonEnabled = GetNumOfAssignedCvds() != 0;
        }

        /// <summary>
        /// The get num of assigned cvds.
        /// </summary>
        private long GetNumOfAssignedCvds()
        {
            // Starts from the selected items that are not in the validation list, then adds each
            // listed result that passed or was forced; for 10 selected, 4 listed and 1 success this gives 10
            // - 4 + 1 = 7.
            long num = numOfSelectedCvds - assignValidationPresenter.Count;

            foreach (AssignmentCompatibilityValidationResult result in assignValidationPresenter.GetValidationResult())
            {
                if (result.Status == AssignmentCompatibilityValidationResult.ValidationCode.Passed || result.Status == AssignmentCompatibilityValidationResult.ValidationCode.Ignored)
                {
                    num++;
                }
            }

            return num;
        }


        /// <summary>
        /// The add validations.
        /// </summary>
        /// <param name="objectCount">
        /// The object count.
        /// </param>
        /// <param name="validationResults">
        /// The validation results.
        /// </param>
        public void AddValidations(int objectCount, IList<AssignmentCompatibilityValidationResult> validationResults)
        {
            // Additive: AddValidations can be called once per batch, and the total is only reset
            // by ClearValidations.
            numOfSelectedCvds += objectCount;
            assignValidationPresenter.AddValidationResult(validationResults);
        }

        /// <summary>
        ///The finish validating.
        /// </summary>
        public void FinishValidating()
        {
            // Passes the accumulated total, then updates the buttons with the final counts.
            assignValidationPresenter.FinishedAssignmentValidation(numOfSelectedCvds);
            this.MaintainButtons();
        }
    }
}
