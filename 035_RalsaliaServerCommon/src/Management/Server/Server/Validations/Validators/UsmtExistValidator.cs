/*
 * Reports a blocking problem when the server's USMT store cannot serve the target OS. Each
 * subclass picks the target OS from the validation data. InnerValidate asks the USMT store of a
 * newly created server environment whether that version is available. If it is, the result is an
 * empty list. If not, the result is one problem whose code depends on the OS family. The three
 * description attributes name every code that GetAppropriateProblemCode can return.
 */
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using OSVersion = Ralsalia.Common.SerializedObjects.OSVersion;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    [ValidationDescription(ValidationProblemCode.UsmtUnavailableWin10)]
    [ValidationDescription(ValidationProblemCode.UsmtUnavailableWin8X)]
    [ValidationDescription(ValidationProblemCode.UsmtUnavailableWinXpX)]
    public abstract class UsmtExistValidator : BaseGenericValidator
    {
        protected ILogger logger = LogFactory.GetLogger(typeof(UsmtExistValidator));

        protected abstract OSVersion TargetOsVersion(ValidationDataOut validationData);

        protected override IList<ValidationProblem> InnerValidate(ValidationDataOut validationData)
        {
            OSVersion targetOsVersion = TargetOsVersion(validationData);
            bool usmtAvailable = ManagementEnvironment.CreateServerEnvironment().GetUsmtStore().IsUsmtAvailable(targetOsVersion);
            if (!usmtAvailable)
            {
                // The enum is passed as an int because the OsVersionUtils checks below take its
                // numeric value.
                ValidationProblemCode appropriateCode = GetAppropriateProblemCode((int)targetOsVersion);
                return new List<ValidationProblem>
                           {
                               new ValidationProblem
                                   {
                                       Code = appropriateCode,
                                       Blocking = IsBlocking,
                                       Title = Ralsalia.Common.ManagementStrings.UsmtUnavailable()
                                   }
                           };
            }
            return new List<ValidationProblem>();
        }

        private ValidationProblemCode GetAppropriateProblemCode(int targetOsVersion)
        {
            logger.DebugFormat("Target OS: {0}", targetOsVersion);
            // Windows 10 is tested first, then Windows 8 or 8.1. Any other version, including XP,
            // falls through to the UsmtUnavailableWinXpX code.
            if (OsVersionUtils.IsWin10AnyBitness(targetOsVersion))
                return ValidationProblemCode.UsmtUnavailableWin10;
            else if (OsVersionUtils.IsWin8OrWin81AnyBitness(targetOsVersion))
                return ValidationProblemCode.UsmtUnavailableWin8X;
            else
                return ValidationProblemCode.UsmtUnavailableWinXpX;

        }

        /// <summary>
        /// InnerValidate copies this into the problem's Blocking flag, so a missing USMT always
        /// yields a blocking problem.
        /// </summary>
        public override bool IsBlocking
        {
            get { return true; }
        }
    }
}
