/*
 * A variant of the base layer assignment wizard that uses the reference CVD selection presenter
 * and sends the assignment through the reference endpoint; all other wizard behavior is inherited
 * unchanged.
 */
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Wizards;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class AssignBiWizardPresenterReference : AssignBiWizardPresenter
    {
        public AssignBiWizardPresenterReference(string serverIp, IManagementSnapin managementSnapin, IAssignBiWizard wizard, IManagementApi api, IFileServices fileServices)
            : base(serverIp, managementSnapin, wizard, api, fileServices)
        {
        }

        protected override TaskInfo PerformAssignBi(IList<PvdId> list, List<PvdId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly, DomainInfo domainInfo)
        {
            // Like the base version, this sends only the ok and blocked lists and the image
            // identifier, ignoring the other arguments.
            return api.AssignBaseImageToReference(list, blocked, biIdentifier);
        }

        protected override ICvdsSelectionPresenter CreateCvdsSelectionPresenter()
        {
            // Called from the base constructor, so it runs before this class's constructor body;
            // it only reads fields the base has already set.
            return ClientEnvironment.CreateReferenceCvdsSelectionPresenter(serverIP, snapin, wizard.GetCvdsSelectionControl());
        }
    }
}
