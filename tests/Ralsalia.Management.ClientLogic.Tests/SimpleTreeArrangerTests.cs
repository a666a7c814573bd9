using System;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon.Views;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class SimpleTreeArrangerTests
    {
        private readonly List<IManagementTreeNode> children = new List<IManagementTreeNode>();
        private readonly Mock<IManagementTreeNode> root = new Mock<IManagementTreeNode>();

        public SimpleTreeArrangerTests()
        {
            var collection = new Mock<ITreeNodeCollection>();
            collection.Setup(c => c.GetEnumerator()).Returns(() => children.GetEnumerator());
            collection.Setup(c => c.Insert(It.IsAny<int>(), It.IsAny<IManagementTreeNode>())).Callback<int, IManagementTreeNode>((i, n) => children.Insert(i, n));
            collection.Setup(c => c.Remove(It.IsAny<IManagementTreeNode>())).Callback<IManagementTreeNode>(n => children.Remove(n));
            root.Setup(r => r.ChildNodes).Returns(collection.Object);
        }

        private static List<RoleInfo> Roles(params string[] names)
        {
            return names.Select((n, i) => new RoleInfo { RoleId = new RoleId(i + 1), Name = n }).ToList();
        }

        [Fact]
        public void ARoleAddedOnTheServerIsPlacedInServerOrderOnRebuild()
        {
            var arranger = new SimpleTreeArranger();
            Func<RoleInfo, string, string, IManagementTreeNode> create = (r, name, ip) => Mock.Of<IManagementTreeNode>(n => n.DisplayName == name);
            var first = Roles("Admin", "Operator", "Viewer");
            first.RemoveAt(1);
            arranger.RebuildRolesTree(root.Object, first, "10.0.0.1", create);

            arranger.RebuildRolesTree(root.Object, Roles("Admin", "Operator", "Viewer"), "10.0.0.1", create);

            Assert.Equal(new[] { "Admin", "Operator", "Viewer" }, children.Select(c => c.DisplayName));
        }
    }
}
