using System;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Views;
using Microsoft.ManagementConsole;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Management.Adapters;
using Ralsalia.Management.ClientLogic;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using Ralsalia.Management.ControlContainers;
using Xunit;

namespace Ralsalia.Management.Tests
{
    /// <summary>
    /// The snap-in's adapters driven the way the console drives them (stubs/Microsoft.ManagementConsole),
    /// under a snap-in double that implements the client code's IManagementSnapin.
    /// </summary>
    public class SnapInTests
    {
        private readonly Mock<SnapIn> host = new Mock<SnapIn>();
        private readonly Mock<IManagementSnapin> snapin;
        private readonly MmcManagementTreeNodeAdapter root = new MmcManagementTreeNodeAdapter(false, NodeType.Root);

        public SnapInTests()
        {
            snapin = host.As<IManagementSnapin>();
            snapin.DefaultValue = DefaultValue.Mock;
            host.Object.RootNode = root;
        }

        [Fact]
        public void RootNodeActionAddsTheLocalServer()
        {
            root.ViewDescriptions.Add(new MessageViewDescription { ViewType = typeof(MmcRootNodeViewAdapter) });

            var view = root.ShowView(0);
            var addLocal = view.ActionsPaneItems.OfType<SyncAction>().Single(a => a.DisplayName == ManagementStrings.AddLocalHostSystem());
            view.RaiseSyncAction(addLocal);

            snapin.Verify(s => s.InitServer("localhost"));
        }

        [Fact]
        public void TreeNodeRunsItsActionsAndRefresh()
        {
            int ran = 0, refreshed = 0;
            IManagementTreeNode node = root;
            node.AddAction("Act", 0, () => ran++);
            node.RefreshNode += () => refreshed++;

            root.RaiseSyncAction((SyncAction)root.ActionsPaneItems.Single());
            root.RaiseRefresh();

            Assert.Equal(1, ran);
            Assert.Equal(1, refreshed);
        }

        [Fact]
        public void CommonTasksViewOpensForTheServerOfItsNode()
        {
            var server = new MmcManagementTreeNodeAdapter(false, NodeType.Undefined);
            ScopeNodeUtils.SetProperty(server, NodeTagProperties.SERVER_IP, "srv");
            root.Children.Add(server);
            var tasks = new MmcManagementTreeNodeAdapter(true, NodeType.TasksContainer);
            server.Children.Add(tasks);
            tasks.ViewDescriptions.Add(new FormViewDescription
            {
                ViewType = typeof(MmcViewAdapter<CommonTaskView>),
                ControlType = typeof(CommonTasksHost)
            });

            var view = (MmcViewAdapter<CommonTaskView>)tasks.ShowView(0);

            Assert.Equal("srv", view.ServerIP);
            snapin.Verify(s => s.ManagementApi("srv"));
            CommonTasksHost.Control.VerifySet(c => c.Day0WizardEnabled = It.IsAny<bool>());
        }

        /// <summary>
        /// Stands in for CommonTasksContainer, whose WPF control does not run under Mono.
        /// </summary>
        public class CommonTasksHost : IViewContainer
        {
            public static readonly Mock<ICommonTasksControl> Control = new Mock<ICommonTasksControl>();

            public global::Management.ClientCommon.IContainerControl ContainerControl
            {
                get { return Control.Object; }
            }

            public void Close()
            {
            }
        }
    }
}
