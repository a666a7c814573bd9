using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Wizards;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class EnforceBIWizardPresenterTests
    {
        private readonly Console console = new Console();
        private readonly Mock<IBICompatibilityValidationWizard> wizard = new Mock<IBICompatibilityValidationWizard> { DefaultValue = DefaultValue.Mock };

        [Fact]
        public void EnforcingOnReferenceCvdsCallsTheReferenceEnforcement()
        {
            console.Forms.Setup(f => f.CreateEnforceWizard(It.IsAny<string>(), It.IsAny<string>())).Returns(wizard.Object);
            ClientEnvironment.CreateEnforceBIToReferencePresenter(console.Snapin.Object, Console.ServerIp, console.Api.Object, () => { });

            wizard.Raise(w => w.Committing += null);

            console.Api.Verify(a => a.EnforceBIToReference(It.IsAny<IList<PvdId>>(), It.IsAny<bool>(), It.IsAny<IList<PvdId>>()));
            console.Api.Verify(a => a.EnforceAllLayers(It.IsAny<IList<PvdId>>(), It.IsAny<IList<PvdId>>(), It.IsAny<bool>()), Times.Never());
        }
    }
}
