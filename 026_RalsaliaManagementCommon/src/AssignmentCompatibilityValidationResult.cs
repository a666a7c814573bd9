/*
 * Holds the validation problems found for one element and derives both a status and a display text
 * from them. Status is computed on each read from the problem array: any blocking problem means
 * Blocked, an empty array means Passed, and otherwise the stored status applies, which Force
 * switches between Warn and Ignored. Description sorts the problems with non-blocking ones first
 * and joins their titles with newlines.
 */
namespace Ralsalia.Management.Common
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Xml.Serialization;

    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [Serializable]
    public class AssignmentCompatibilityValidationResult
    {
        /// <summary>
        /// Starts as an empty array, so a new instance reports Passed and IsValid returns true
        /// until problems are assigned.
        /// </summary>
        private ValidationProblem[] validationProblems = new ValidationProblem[0];

        /// <summary>
        /// Status consults this only when problems exist and none is blocking; Force is the only
        /// code here that changes it.
        /// </summary>
        private ValidationCode status = ValidationCode.Warn;

        public AssignmentCompatibilityValidationResult()
        {
        }

        public AssignmentCompatibilityValidationResult(
            long elementId, string elementName, string elementUserName, string elementMachineModelName)
        {
            this.ElementId = elementId;
            this.ElementName = elementName;
            this.ElementUsername = elementUserName;
            this.ElementMachineModel = elementMachineModelName;
        }

        /// <summary>
        /// Splits the problems into the two caller-supplied collections by their Blocking flag,
        /// appending without clearing either collection first.
        /// </summary>
        private void GetAssignmentValidationProblemLists(
            ICollection<ValidationProblem> blockingValidationProblems,
            ICollection<ValidationProblem> nonBlockingValidationProblems)
        {
            foreach (ValidationProblem problem in this.ValidationProblems)
            {
                if (problem.Blocking)
                {
                    blockingValidationProblems.Add(problem);
                }
                else
                {
                    nonBlockingValidationProblems.Add(problem);
                }
            }
        }

        public string Description
        {
            get
            {
                IList<ValidationProblem> problemsToDisplay = this.GetProblemsToDisplay();
                return FormatProblems(problemsToDisplay);
            }
        }

        /// <summary>
        /// Puts Environment.NewLine between titles and none after the last; a problem with an empty
        /// Title falls back to the resource named by its Code plus "Title". An empty input yields
        /// an empty string.
        /// </summary>
        private static string FormatProblems(IEnumerable<ValidationProblem> problemsToDisplay)
        {
            var problemSeparator = string.Empty;
            string problemsTogheter = string.Empty;
            foreach (ValidationProblem problem in problemsToDisplay)
            {
                problemsTogheter +=
                    problemSeparator +
                        (string.IsNullOrEmpty(problem.Title) ?
                        ValidationsResources.ResourceManager.GetString(problem.Code + "Title") :
                        problem.Title);
                problemSeparator = Environment.NewLine;
            }

            return problemsTogheter;
        }

        private IList<ValidationProblem> GetProblemsToDisplay()
        {
            // OrderBy on a bool puts false before true, so non-blocking problems come first; the
            // sort is stable, so each group keeps its array order.
            var problems = ValidationProblems
                                        .OrderBy(x => x.Blocking);
            return problems.ToList();
        }

        public enum ValidationCode
        {
            [XmlEnum]
            Blocked = 0,

            [XmlEnum]
            Warn = 1,

            [XmlEnum]
            Ignored = 2,

            [XmlEnum]
            Passed = 3
        }

        public long ElementId { get; set; }

        public string ElementName { get; private set; }

        public string ElementUsername { get; private set; }

        public string ElementMachineModel { get; private set; }

        public bool IsValid()
        {
            // A null array counts as valid, the same as an empty one.
            return this.validationProblems == null || this.validationProblems.Length == 0;
        }

        [XmlArrayItemAttribute("Directory", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ValidationProblem[] ValidationProblems
        {
            get { return this.validationProblems; }
            set { this.validationProblems = value; }
        }

        public ValidationCode Status
        {
            get
            {
                // Example: one non-blocking problem with the default status gives Warn, after
                // Force(true) it gives Ignored, and adding any blocking problem gives Blocked
                // whatever the stored status is.
                if (this.ValidationProblems.Any(problem => problem.Blocking))
                {
                    return ValidationCode.Blocked;
                }

                if (this.validationProblems.Any())
                {
                    return this.status;
                }

                return ValidationCode.Passed;
            }
        }

        public void Force(bool force)
        {
            // A blocked result cannot be forced and throws; a passed result has nothing to
            // override, so the call returns without change.
            if (this.Status == ValidationCode.Blocked)
            {
                throw new Exception();
            }

            if (this.Status == ValidationCode.Passed)
            {
                return;
            }

            this.status = force ? ValidationCode.Ignored : ValidationCode.Warn;
        }

        public override string ToString()
        {
            return this.Description;
        }
    }
}
