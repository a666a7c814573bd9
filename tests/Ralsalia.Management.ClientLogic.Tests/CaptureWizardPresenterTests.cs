using Management.ClientCommon;
using Management.ClientCommon.Wizards;
using Moq;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class CaptureWizardPresenterTests
    {
        private readonly Console console = new Console();
        private readonly Mock<ICaptureWizard> wizard = new Mock<ICaptureWizard> { DefaultValue = DefaultValue.Mock };

        [Fact]
        public void TheBaseLayerPageWithTheListChosenAndNothingSelectedIsNotValid()
        {
            ListViewDoubles.Use();
            console.Forms.Setup(f => f.CreateCaptureWizard()).Returns(wizard.Object);
            var page = new Mock<IWizardPage>();
            page.Setup(p => p.Is<IBISelectionPage>()).Returns(true);
            ClientEnvironment.CreateCaptureWizardPresenter(Console.ServerIp, console.Snapin.Object, console.Api.Object, null);

            wizard.Raise(w => w.PreviewPage += null, page.Object);

            wizard.Verify(w => w.ValidatePage(WizardStatus.Error, page.Object, It.IsAny<string>()));
            wizard.Verify(w => w.ValidatePage(WizardStatus.OK, page.Object, It.IsAny<string>()), Times.Never());
        }
    }
}
