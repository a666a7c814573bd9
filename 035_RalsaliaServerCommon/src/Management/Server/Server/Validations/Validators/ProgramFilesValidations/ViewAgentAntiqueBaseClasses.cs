/*
 * Helpers that locate and count view agent entries in AddRemoveProgram lists, shared by the view
 * agent validators. Which entries count as a view agent is decided by
 * AddRemoveProgram.IsViewAgent. Every helper accepts null input and returns null, zero or "N/A"
 * instead of throwing. ViewAgentCountInstancesInLayersValidator uses the counting helpers to add
 * up agents across the desired base and app layer inventories, and it reports when the total
 * exceeds a limit that each subclass supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.ProgramFilesValidations
{
    public abstract class ViewAgentValidatorBase : ProgramFilesValidator
	{
	    /// <summary>
	    /// With no superimposer, ProgramFilesValidator's default construction is used.
	    /// </summary>
	    protected ViewAgentValidatorBase()
	    { }

	    /// <summary>
	    /// Lets a subclass supply the ISuperImposer that ProgramFilesValidator uses for
	    /// SuperimposeProgramFiles.
	    /// </summary>
	    protected ViewAgentValidatorBase(ISuperImposer superImposer)
	        : base(superImposer)
	    {}


		/// <summary>
		/// The version text shown in problem messages when no agent entry was found.
		/// </summary>
		public const string ViewAgentNotInstalled = "N/A";

		protected string SafeGetDisplayVersion(AddRemoveProgram program)
		{
			// A null program gives "N/A", so callers can pass the result of
			// SafeGetInstalledViewAgent directly.
			return (program != null) ? program.DisplayVersion : ViewAgentNotInstalled;
		}

        protected AddRemoveProgram SafeGetInstalledViewAgent(IEnumerable<AddRemoveProgram> allInstalledApplications)
		{
			if (allInstalledApplications == null)
			{
				return null;
			}

			// Returns only the first match. If a list holds several agents, the later ones are
			// ignored here.
			return allInstalledApplications.FirstOrDefault(AddRemoveProgram.IsViewAgent);
		}

        private int SafeGetNumInstalledViewAgent(IEnumerable<AddRemoveProgram> allInstalledApplications)
        {
            if (allInstalledApplications == null)
            {
                return 0;
            }

            // Counts every matching entry, so duplicate agent entries in one list each add one.
            return allInstalledApplications.Count(AddRemoveProgram.IsViewAgent);
        }

        protected int SafeGetNumInstalledViewAgent(MachineInventory machineInventory)
        {
            // Wraps the single inventory in a list so the collection overload handles it. A null
            // inventory is filtered out there and gives 0.
            return SafeGetNumInstalledViewAgent(new List<MachineInventory> { machineInventory });
        }

        protected int SafeGetNumInstalledViewAgent(IEnumerable<MachineInventory> allMachineInventories)
        {
            if (allMachineInventories == null)
            {
                return 0;
            }

            // Null inventories and inventories with a null program list are skipped, and the
            // remaining lists are flattened into one count. For example, two inventories with one
            // agent each give 2.
            return SafeGetNumInstalledViewAgent(allMachineInventories.Where(x => x != null && x.AddRemovePrograms != null).SelectMany(x => x.AddRemovePrograms));
        }

		/// <summary>
		/// Every view agent validator blocks unless a subclass overrides this.
		/// </summary>
		public override bool IsBlocking
		{
			get
			{
				return true;
			}
		}
	}

	public abstract class ViewAgentCountInstancesInLayersValidator : ViewAgentValidatorBase
	{
		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			// Counts only the desired layers. The Cvd's actual layers and the device are not
			// considered.
			var numViewAgentInBase = SafeGetNumInstalledViewAgent(validationData.DesiredBaseLayerMachineInventory);
			var numViewAgentInApps = SafeGetNumInstalledViewAgent(validationData.DesiredAppLayersMachineInventories);

			var totalInstallCount = numViewAgentInBase + numViewAgentInApps;
			// The comparison is strictly greater. With a limit of 1, one agent in the base plus
			// one in an app layer gives 2, which is over the limit.
			if (totalInstallCount > SupportedNumberOfInstalledViewAgents)
			{
				// The problem receives the combined count so subclasses can report it.
				return new List<ValidationProblem> { CreateProblem(totalInstallCount) };
			}

			return NoProblems;
		}

		/// <summary>
		/// Called only when the count exceeds the limit.
		/// </summary>
		protected abstract ValidationProblem CreateProblem(int totalInstallCount);
		/// <summary>
		/// The highest total allowed across the desired base and app layers.
		/// </summary>
		protected abstract int SupportedNumberOfInstalledViewAgents { get; }
	}
}
