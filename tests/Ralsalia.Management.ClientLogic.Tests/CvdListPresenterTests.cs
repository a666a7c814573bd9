using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class CvdListPresenterTests
    {
        private readonly Console console = new Console();
        private readonly Mock<ICVDListViewBase> view = new Mock<ICVDListViewBase> { DefaultValue = DefaultValue.Mock };

        public CvdListPresenterTests()
        {
            console.PlaceUnderNode(view);
            new BaseCvdListPresenter(view.Object, console.Api.Object, new Mock<IPagingModel<ManagementCvdInfo>> { DefaultValue = DefaultValue.Mock }.Object, null);
        }

        private static ManagementCvdInfo Cvd(long id, ContainerMode mode, DesktopState state)
        {
            return new ManagementCvdInfo
            {
                PvdId = new PvdId(id),
                ContainerState = (int)mode,
                Status = new ContainerServiceStatusInfo { State = (int)state }
            };
        }

        [Fact]
        public void RemovingSkipsSuspendedDevicesAndAsksAgainForOnesBeingRestored()
        {
            view.Setup(v => v.ShowConfirmActionMessage()).Returns(true);
            console.Snapin.Setup(s => s.ShowConfirmActionMessage(It.IsAny<string>(), It.IsAny<string>())).Returns(false);

            view.Raise(v => v.RemoveAction += null, (IList<ManagementCvdInfo>)new List<ManagementCvdInfo>
            {
                Cvd(1, ContainerMode.Resumed, DesktopState.Idle),
                Cvd(2, ContainerMode.ManuallySuspended, DesktopState.Idle),
                Cvd(3, ContainerMode.Resumed, DesktopState.Restore)
            });

            console.Snapin.Verify(s => s.ShowErrorDialog(It.IsAny<string>(), It.IsAny<string>()), Times.Once());
            console.Snapin.Verify(s => s.ShowConfirmActionMessage(It.IsAny<string>(), It.IsAny<string>()), Times.Once());
            console.Api.Verify(a => a.RemovePvdsInfos(It.Is<IList<ManagementCvdInfo>>(c => c.Select(i => i.PvdId.Id).SequenceEqual(new long[] { 1 }))));
        }

        [Fact]
        public void RefreshingTheHistoryKeepsTheExtraDataLeftOut()
        {
            var window = new Mock<ICvdHistoryWindow> { DefaultValue = DefaultValue.Mock };
            console.Forms.Setup(f => f.CreateCvdHistoryWindow()).Returns(window.Object);
            console.Api.Setup(a => a.GetPvdHistory(It.IsAny<PvdId>(), It.IsAny<bool>(), It.IsAny<bool>())).Returns(new List<CvdHistoryEventInfo>());

            view.Raise(v => v.ViewHistoryAction += null, (IList<ManagementCvdInfo>)new List<ManagementCvdInfo> { Cvd(5, ContainerMode.Resumed, DesktopState.Idle) });
            window.Raise(w => w.OnRefresh += null);

            console.Api.Verify(a => a.GetPvdHistory(It.IsAny<PvdId>(), false, false), Times.Exactly(2));
            console.Api.Verify(a => a.GetPvdHistory(It.IsAny<PvdId>(), true, It.IsAny<bool>()), Times.Never());
        }

        [Fact]
        public void TheArchiveConfirmationNamesArchivingTheSelectedImage()
        {
            var list = new Mock<IDataListContainerControl> { DefaultValue = DefaultValue.Mock };
            list.Setup(l => l.GetSelectedDomainObjects<ManagementCvdInfo>()).Returns(new List<ManagementCvdInfo> { new ManagementCvdInfo { Name = "pc1" } });
            var node = new Mock<ITreeNodeViewEnvironment>();
            node.Setup(n => n.Snapin).Returns(console.Snapin.Object);
            node.Setup(n => n.ContainerControl).Returns(list.Object);
            var cvdList = new CVDListView { ViewEnvironment = node.Object };
            cvdList.OnInitializeControl();
            string message = null;
            console.Snapin.Setup(s => s.ShowConfirmActionMessage(It.IsAny<string>(), It.IsAny<string>())).Callback<string, string>((m, c) => message = m).Returns(true);

            Assert.True(cvdList.ShowConfirmArchiveMessage());
            Assert.StartsWith("You are about to archive CVD: pc1.", message);
        }
    }
}
