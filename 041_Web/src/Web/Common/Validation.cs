/*
 * Converts validation results from the management layer into flat objects for the web layer. Each
 * ValidationProblem becomes a ValidationInfo, and each whole result becomes a ValidationResult
 * holding a list of infos. A problem's Blocking flag sets each info's ErrorLevel, and
 * ValidationResult.Status is worked out from those levels plus a Force flag. Missing title,
 * description and resolution keys are built from the problem code with a fixed suffix.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;

namespace Web.Common
{
    /// <summary>
    /// A flat view of one problem; the source and target drive fields are filled only by the
    /// drive-compatibility conversion.
    /// </summary>
    public class ValidationInfo
    {
        public ValidationCode ErrorLevel { get; set; }
        public string Title { get; set; }
        public string TitleKey { get; set; }
        public string[] TitleArguments { get; set; }
        public string DescriptionKey { get; set; }
        public string ResolutionKey { get; set; }
        public ValidationProblemCode Code { get; set; }
        public string Error { get; set; }
        public string ErrorKey { get; set; }
        public string[] ErrorArguments { get; set; }
        public string[][] ErrorListArguments { get; set; }

        //Drive Compatibility
        public long SourceByteCount { get; set; }
        public string[] SourceDrives { get; set; }
        public string[] TargetDrives { get; set; }

        /// <summary>
        /// Copies the problem's fields and fills the three lookup keys from the helpers below. The
        /// result must not be null, because its members are read straight away.
        /// </summary>
        public static explicit operator ValidationInfo(ValidationProblem result)
        {
            ValidationInfo vInfo = new ValidationInfo
            {
                Title = result.Title,
                TitleKey = GetTitleKey(result),
                TitleArguments = result.TitleArguments,
                DescriptionKey = GetDescriptionKey(result),
                ResolutionKey = GetResolutionKey(result),
                Code = result.Code,
                Error = result.Error,
                ErrorKey = result.ErrorKey,
                ErrorLevel = ValidationCode.None,
                ErrorArguments = result.ErrorArugments,
                ErrorListArguments = result.ErrorListArguments
            };

            // Blocking true gives Blocked; false or null gives Warn, overriding the None set above.
            vInfo.ErrorLevel = result.Blocking == true ? ValidationCode.Blocked : ValidationCode.Warn;

            return vInfo;
        }

        /// <summary>
        /// Get title key, if no title key exists return title or default
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static String GetTitleKey(ValidationProblem result)
        {
            // An explicit TitleKey wins. A plain Title with no key gives a null key, so the Title
            // text is used as it is. With neither, the key is the code's string form plus "Title",
            // so code X gives "XTitle".
            if (!String.IsNullOrEmpty(result.TitleKey))
            {
                return result.TitleKey;
            }

            if (!String.IsNullOrEmpty(result.Title))
            {
                return null;
            }

            return result.Code + "Title";
        }
        /// <summary>
        /// Get default Description key which is code(message) key + "Description"
        /// </summary>
        /// <param name="problem"></param>
        /// <returns></returns>
        private static String GetDescriptionKey(ValidationProblem problem)
        {
            // Always derived from the code, for example "XDescription", even when the problem has
            // its own title key.
            return problem.Code + "Description";
        }

        /// <summary>
        /// Get default Resolution key which is code(message) key + "Resolution"
        /// </summary>
        /// <param name="problem"></param>
        /// <returns></returns>
        private static String GetResolutionKey(ValidationProblem problem)
        {
            return problem.Code + "Resolution";
        }

        /// <summary>
        /// Builds on the ValidationProblem conversion, so result.ValidationProblem must be
        /// non-null; the list conversion below checks this before calling here.
        /// </summary>
        public static explicit operator ValidationInfo(DriveCompatibilityValidationResult result)
        {
            ValidationInfo vInfo = (ValidationInfo)result.ValidationProblem;
            vInfo.SourceByteCount = result.SourceByteCount;
            // A null drive list gives an empty array instead of null, and each drive is stored as
            // its ToString text.
            vInfo.SourceDrives = new string[result.SourceDrives == null? 0: result.SourceDrives.Length];
            for (int i = 0; i < vInfo.SourceDrives.Length; i++)
            {
                vInfo.SourceDrives[i] = result.SourceDrives[i].ToString();
            }
            vInfo.TargetDrives = new string[result.TargetDrives == null? 0: result.TargetDrives.Length];
            for (int i = 0; i < vInfo.TargetDrives.Length; i++)
            {
                vInfo.TargetDrives[i] = result.TargetDrives[i].ToString();
            }

            return vInfo;
        }
    }      

    public class ValidationResult
    {
        public System.Collections.Generic.IList<ValidationInfo> ValidationInfos { get; set; }
        public string ElementName { get; set; }
        public string ElementUsername { get; set; }
        public string ElementModel { get; set; }
        public long ElementId { get; set; }        
        public int Errors { get; set; }
        public int Warnings { get; set; }

        public bool IsValid 
        {
            get 
            { 
                // A null or empty list counts as valid, so Status is None and Force has nothing to
                // act on.
                return ValidationInfos == null || ValidationInfos.Count == 0; 
            }
        }
        /// <summary>
        /// No infos gives None, and any Blocked info gives Blocked. Otherwise the status is Ignored
        /// if Force is set and Warn if not. For example, two Warn infos give Warn, or Ignored after
        /// Force = true.
        /// </summary>
        public ValidationCode Status
        {
            get
            {
                if (IsValid)
                {
                    return ValidationCode.None;
                }

                foreach (ValidationInfo vInfo in ValidationInfos)
                {
                    if (vInfo.ErrorLevel == ValidationCode.Blocked)
                    {
                        return ValidationCode.Blocked;
                    }
                }

                // Force only lifts warnings (Ignored); any Blocked item keeps the status at Blocked.
                if (force)
                {
                    return ValidationCode.Ignored;
                }

                return ValidationCode.Warn;
            }
        }

        private bool force;
        public bool Force
        {
            get
            {
                return force;
            }
            set
            {
                // Status is read before the new value is stored, so turning Force on while any
                // info is Blocked throws; turning it off is always allowed.
                if (this.Status == ValidationCode.Blocked)
                {
                    if (value == true)
                    {
                        throw new Exception();
                    }
                }
                force = value;
            }
        }

        /// <summary>
        /// Gathers infos from both parts and skips any part or problem list that is null. Only
        /// ValidationInfos is filled here, so Errors, Warnings and the element fields keep their
        /// defaults.
        /// </summary>
        public static implicit operator ValidationResult(AssignmentAndDriveCompatibilityValidationResult result)
        {
            ValidationResult vResult = new ValidationResult { ValidationInfos = new List<ValidationInfo>() };

            if ((null != (result.AssignmentCompatibilityValidationResult)) && (null != result.AssignmentCompatibilityValidationResult.ValidationProblems))
            {
                foreach (ValidationProblem problem in result.AssignmentCompatibilityValidationResult.ValidationProblems)
                {
                    vResult.ValidationInfos.Add((ValidationInfo)problem);                  
                }
            }

            if ((null != result.DriveCompatibilityValidationResult) && (null != result.DriveCompatibilityValidationResult.ValidationProblem))
            {
                vResult.ValidationInfos.Add((ValidationInfo)result.DriveCompatibilityValidationResult);
            }
            return vResult;
        }

        public static explicit operator ValidationResult(AssignmentCompatibilityValidationResult result)
        {
            ValidationResult vResult = new ValidationResult { ValidationInfos = new List<ValidationInfo>(), ElementName = result.ElementName, ElementUsername = result.ElementUsername, ElementId = result.ElementId, ElementModel = result.ElementMachineModel };

            if (result.ValidationProblems != null)
            {
                foreach (ValidationProblem problem in result.ValidationProblems)
                {
                    vResult.ValidationInfos.Add((ValidationInfo)problem);
                    // Counted the same way the info's ErrorLevel is set: true goes to Errors, and
                    // false or null goes to Warnings, so Errors equals the number of Blocked
                    // infos.
                    if (problem.Blocking == true)
                    {
                        vResult.Errors++;
                    }
                    else
                    {
                        vResult.Warnings++;
                    }
                }
            }

            return vResult;
        }

        public static explicit operator ValidationResult(DriveCompatibilityValidationResult result)
        {
            // A result with no problem gives an empty list, so IsValid is true and both counts
            // stay zero.
            ValidationResult vResult = new ValidationResult { ValidationInfos = new List<ValidationInfo>() };
            if (null != result.ValidationProblem)
            {
                ValidationProblem problem = result.ValidationProblem;

                vResult.ValidationInfos.Add((ValidationInfo)problem);
                if (problem.Blocking == true)
                {
                    vResult.Errors++;
                }
                else
                {
                    vResult.Warnings++;
                }
            }
            return vResult;
        }        
    }
}
