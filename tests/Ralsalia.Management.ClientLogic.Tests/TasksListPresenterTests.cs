using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon.Presenters;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class TasksListPresenterTests
    {
        private readonly Console console = new Console();
        private readonly Mock<ITasksListView> view = new Mock<ITasksListView> { DefaultValue = DefaultValue.Mock };

        public TasksListPresenterTests()
        {
            console.PlaceUnderNode(view);
            new TasksListPresenter(view.Object, console.Api.Object, new Mock<IPagingModel<TaskInfo>> { DefaultValue = DefaultValue.Mock }.Object, null);
        }

        private static IList<TaskInfo> Tasks(params int[] ids)
        {
            return ids.Select(id => new TaskInfo { TaskId = new TaskId(id) }).ToList();
        }

        [Fact]
        public void CancellingTasksAsksFirstAndSendsTheirIds()
        {
            view.Setup(v => v.ShowConfirmCancelMessage()).Returns(false);
            view.Raise(v => v.CancelAction += null, Tasks(4, 7));
            console.Api.Verify(a => a.CancelTasks(It.IsAny<IList<TaskId>>()), Times.Never());

            view.Setup(v => v.ShowConfirmCancelMessage()).Returns(true);
            view.Raise(v => v.CancelAction += null, Tasks(4, 7));
            console.Api.Verify(a => a.CancelTasks(It.Is<IList<TaskId>>(ids => ids.Select(i => i.Id).SequenceEqual(new[] { 4, 7 }))));
        }
    }
}
