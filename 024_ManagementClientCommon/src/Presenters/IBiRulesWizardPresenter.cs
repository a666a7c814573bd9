/*
 * Wizard presenter for base-image rules. Show returns a bool result.
 */
namespace Management.ClientCommon.Presenters
{
    public interface IBiRulesWizardPresenter:IWizardPresenter
    {
        bool Show();
    }
}
