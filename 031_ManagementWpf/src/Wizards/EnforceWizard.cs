/*
 * Opens the BI compatibility wizard with its enforce-type page enabled.
 */
namespace Management.Wpf.Wizards
{
	public class EnforceWizard: BiCompatibilityValidationWizard
	{
		public EnforceWizard(string titleBase, string desc): base(titleBase, desc, true)
		{
		}
	}
}
