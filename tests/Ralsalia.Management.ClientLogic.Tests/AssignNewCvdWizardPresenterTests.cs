using System;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Wizards;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class AssignNewCvdWizardPresenterTests
    {
        private readonly Console console = new Console();
        private readonly Mock<IAssignNewCvdWizard> wizard = new Mock<IAssignNewCvdWizard> { DefaultValue = DefaultValue.Mock };

        [Fact]
        public void TheBaseLayerPageWithTheListChosenAndNothingSelectedIsNotValid()
        {
            ListViewDoubles.Use();
            console.Forms.Setup(f => f.CreateAssignNewCvdWizard()).Returns(wizard.Object);
            var page = new Mock<IWizardPage>();
            page.Setup(p => p.Is<IBISelectionPage>()).Returns(true);
            ClientEnvironment.CreateAssignNewCvdWizardPresenter(Console.ServerIp, console.Snapin.Object, console.Api.Object, false);

            wizard.Raise(w => w.PreviewPage += null, page.Object);

            wizard.Verify(w => w.ValidatePage(WizardStatus.Error, page.Object, It.IsAny<string>()));
            wizard.Verify(w => w.ValidatePage(WizardStatus.OK, page.Object, It.IsAny<string>()), Times.Never());
        }
    }

    /// <summary>
    /// The lists and the volume picker inside a wizard as doubles with nothing selected, so its
    /// presenter runs without a display.
    /// </summary>
    public class ListViewDoubles : ClientEnvironmentProvider, IInitSubviewStrategy
    {
        public static void Use()
        {
            var provider = new Mock<ListViewDoubles> { CallBase = true };
            provider.As<IClientEnvironmentProvider>().Setup(p => p.CreateVolumeListSelectionPresenter(It.IsAny<IManagementSnapin>(), It.IsAny<string>(), It.IsAny<IListSelectionControl>()))
                .Returns(new Mock<IListSelectionPresenter<VolumeWithCvdCount>>().Object);
            ClientEnvironment.SetProvider(provider.Object, new Mock<ITreeNodeFactory> { DefaultValue = DefaultValue.Mock }.Object);
        }

        public override IInitSubviewStrategy CreateInitSubviewStrategy()
        {
            return this;
        }

        public TInterface InitSubView<TListView, TInterface, TItemType>(IContainerControl control, out IPresenter presenter, IManagementSnapin snapin, string serverIP)
            where TListView : IListView<TItemType>, TInterface, new()
            where TItemType : class
        {
            var listPresenter = new Mock<IPresenter> { DefaultValue = DefaultValue.Mock };
            listPresenter.As<ISimpleDeviceListPresenter>();
            listPresenter.As<ISimpleBiListPresenter>();
            presenter = listPresenter.Object;
            var view = (Mock)Activator.CreateInstance(typeof(Mock<>).MakeGenericType(typeof(TInterface)));
            view.DefaultValue = DefaultValue.Mock;
            return (TInterface)view.Object;
        }

        public TInterface InitSubViewNoShow<TListView, TInterface, TItemType>(IContainerControl control, out IPresenter presenter, IManagementSnapin snapin, string serverIP)
            where TListView : IListView<TItemType>, TInterface, new()
            where TItemType : class
        {
            return InitSubView<TListView, TInterface, TItemType>(control, out presenter, snapin, serverIP);
        }
    }
}
