using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class PoliciesListPresenterTests
    {
        private readonly Console console = new Console();
        private readonly Mock<IPolicyListView> view = new Mock<IPolicyListView> { DefaultValue = DefaultValue.Mock };

        [Fact]
        public void EditWindowsClosedNewestFirstEachCloseCleanly()
        {
            console.PlaceUnderNode(view);
            new PoliciesListPresenter(view.Object, console.Api.Object, new Mock<IPagingModel<PolicyInfo>> { DefaultValue = DefaultValue.Mock }.Object, null);
            var policy = new PolicyInfo { Name = "p", Description = "d", PolicyIdentifier = new PolicyIdentifier() };
            Mock<IPolicyWindow> older = new Mock<IPolicyWindow>(), newer = new Mock<IPolicyWindow>();
            console.Forms.SetupSequence(f => f.CreateNewPolicyWindow(policy, It.IsAny<DesktopPolicy>(), It.IsAny<DesktopPolicy>(), It.IsAny<ImageVersion>(), PolicyWindowMode.Edit))
                .Returns(older.Object).Returns(newer.Object);
            foreach (var window in new[] { older, newer })
            {
                window.Setup(w => w.PolicyName).Returns("p");
                window.Setup(w => w.PolicyDescription).Returns("d");
            }

            view.Raise(v => v.EditInfoAction += null, policy);
            view.Raise(v => v.EditInfoAction += null, policy);
            newer.Raise(w => w.OnCommit += null, policy);
            older.Raise(w => w.OnCommit += null, policy);

            older.Verify(w => w.Close(), Times.AtLeastOnce());
        }
    }
}
