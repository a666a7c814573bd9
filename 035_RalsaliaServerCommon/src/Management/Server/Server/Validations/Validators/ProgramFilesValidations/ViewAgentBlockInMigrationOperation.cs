/*
 * Blocks a migration operation when any view agent appears in the desired base or app layers. It
 * does this by setting the inherited count limit to zero.
 */
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.ProgramFilesValidations
{
    [Validation(ValidatorType.BlockOnViewAgentInMigrationOperation)]
    [ValidationDescription(ValidationProblemCode.ViewAgentBlockInMigrationOperation)]
    public class ViewAgentBlockInMigrationOperation : ViewAgentCountInstancesInLayersValidator
    {
        protected override int SupportedNumberOfInstalledViewAgents
        {
            get
            {
                // With a limit of 0, a single agent makes the total 1, which exceeds the limit.
                return 0;
            }
        }

        /// <summary>
        /// The count is not used; the title is a fixed message.
        /// </summary>
        protected override ValidationProblem CreateProblem(int totalInstallCount)
        {
            return new ValidationProblem
            {
                Blocking = IsBlocking,
                Code = ValidationProblemCode.ViewAgentBlockInMigrationOperation,
                Title = ManagementStrings.ViewAgentInMigrationOperation()
            };
        }
    }
}
