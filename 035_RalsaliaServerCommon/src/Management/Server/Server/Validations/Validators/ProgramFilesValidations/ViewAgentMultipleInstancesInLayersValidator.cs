/*
 * Blocks layer assignment when more than one view agent appears across the desired base and app
 * layers, by setting the inherited limit to one.
 */
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.ProgramFilesValidations
{
    [Validation(ValidatorType.BlockOnMultipleViewAgentsInAssignLayersOperation)]
    [ValidationDescription(ValidationProblemCode.ViewAgentMultipleInstancesInLayers)]
	public class ViewAgentMultipleInstancesInLayersValidator : ViewAgentCountInstancesInLayersValidator
	{
		protected override int SupportedNumberOfInstalledViewAgents
		{
			get
			{
				// A total of 1 is allowed. One agent in the base plus one in an app layer gives 2,
				// which is reported.
				return 1;
			}
		}

		protected override ValidationProblem CreateProblem(int totalInstallCount)
		{
			return new ValidationProblem
			{
				Blocking = IsBlocking,
				Code = ValidationProblemCode.ViewAgentMultipleInstancesInLayers,
				ErrorKey = "MultipleViewAgentsInLayersError",
				ErrorArugments = new[] { totalInstallCount.ToString() }
			};
		}
	}
}
