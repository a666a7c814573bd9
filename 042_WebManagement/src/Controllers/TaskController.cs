/*
 * Web API controller that pages, looks up and acts on tasks through a proxy created from webEnvObj
 * for each call. Item ids from requests are cast to int and wrapped in TaskId. Pause, resume and
 * cancel poll the tasks until they all reach the target status or about seven seconds pass, then
 * return the last snapshot read. The apply actions only wait a fixed second after sending the
 * request. Small request types bound from post bodies sit at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.Core.Search;

namespace Web.Management.Controllers
{
    public class TaskController : BaseApiController
    {
        public QueryPage<TaskInfo> NextTasks(GridParams gridParams)
        {
            return GetNextTasks(gridParams);
        }

        private QueryPage<TaskInfo> GetNextTasks(GridParams gridParams)
        {
            var pageProperties = GetPageProperties(gridParams);
            logger.TraceFormat("Next Tasks. Page properties: {0}", pageProperties);

            return webEnvObj.CreateProxy().NextTasks(pageProperties);
        }

        public TaskInfo GetTask(int taskId)
        {
            // GetTasks takes a list. Here it holds a single id, and the first entry is returned,
            // or null when nothing comes back.
            var taskDetailsForTaskId = webEnvObj.CreateProxy().GetTasks(new List<TaskId> {new TaskId(taskId)});
            return taskDetailsForTaskId.Count > 0 ? taskDetailsForTaskId[0] : null;
        }

        [HttpPost]
        public bool RemoveTasks(ItemIdsRequest request)
        {
            var taskInfos = request.ItemIds.Select(id => new TaskId((int) id)).ToList();

            // Each task is removed with its own call. Because &= does not short-circuit, later
            // tasks are still tried after a failure. The result is true only if every call
            // returned true, and an empty id list returns true.
            var result = true;
            foreach (var taskInfo in taskInfos)
            {
                result &= webEnvObj.CreateProxy().RemoveTask(taskInfo);
            }
            return result;
        }

        [HttpPost]
        public void ApplyMigration(ApplyMigrationRequest request)
        {
            var taskInfos = request.ItemIds.Select(id => new TaskId((int)id)).ToList();
            webEnvObj.CreateProxy().ApplyMigrationTasks(taskInfos, request.OnlyCompleted);

            // The one-second pause is the only wait; the tasks' state is not read back afterwards.
            WaitForApplyingMigration();
        }

        [HttpPost]
        public void ApplyProvision(ApplyMigrationRequest request)
        {
            var taskInfos = request.ItemIds.Select(id => new TaskId((int)id)).ToList();
            webEnvObj.CreateProxy().ApplyProvisionTasks(taskInfos, request.OnlyCompleted);

            WaitForApplyingMigration();
        }

        [HttpPost]
        public void ApplyLayers(ApplyMigrationRequest request)
        {
            var taskInfos = request.ItemIds.Select(id => new TaskId((int)id)).ToList();
            webEnvObj.CreateProxy().ApplyLayerDownloadTasks(taskInfos, request.OnlyCompleted);

            WaitForApplyingMigration();
        }

        [HttpPost]
        public IList<TaskInfo> PauseTasks(ItemIdsRequest request)
        {
            var tasks = request.ItemIds.Select(id => new TaskId((int) id)).ToList();
            webEnvObj.CreateProxy().PauseTasks(tasks);
            // The returned tasks are as last read, so after a timeout some may still show another
            // status.
            return WaitForOperation(tasks, TaskStatusCode.Paused);
        }

        [HttpPost]
        public IList<TaskInfo> ResumeTasks(ItemIdsRequest request)
        {
            var tasks = request.ItemIds.Select(id => new TaskId((int) id)).ToList();
            webEnvObj.CreateProxy().ResumeTasks(tasks);
            return WaitForOperation(tasks, TaskStatusCode.Running);
        }

        [HttpPost]
        public IDictionary<string, object> NumberOfCvdsWithOngoingAssignmentsCount(ItemIdsRequest request)
        {
            // The proxy's response object is flattened into property name/value pairs so that it
            // serialises as a plain map.
            var response = webEnvObj.CreateProxy().GetNumberOfCvdsWithOngoingAssignmentsCount(
                request.ItemIds.Select(t => new TaskId((int) t)).ToList());
            return CreateDictionaryFromObject(response);
        }

        private static IDictionary<string, object> CreateDictionaryFromObject<T>(T response)
        {
            IDictionary<string, object> responseObjectAsDictionary = new Dictionary<string, object>();
            // Each public instance property of the runtime type becomes one entry, read by name
            // through reflection. The response must not be null, since GetType is called on it.
            var propertyInfos = response.GetType().GetProperties();
            foreach (var propertyInfo in propertyInfos)
            {
                responseObjectAsDictionary.Add(propertyInfo.Name,
                    response.GetType().GetProperty(propertyInfo.Name).GetValue(response, null));
            }
            return responseObjectAsDictionary;
        }

        private void WaitForApplyingMigration()
        {
            try
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }
            catch (Exception)
            {
            }
        }

        private IList<TaskInfo> WaitForOperation(IList<TaskId> taskIdsList, TaskStatusCode statusCode)
        {
            // With a 7000 ms budget and 500 ms sleeps, the loop polls at most 14 times. Each poll
            // is followed by a sleep, and the loop stops once the budget reaches 0.
            var timeoutMiliseconds = TimeSpan.FromSeconds(7).TotalMilliseconds;
            var sleepTimeMiliseconds = (int)(TimeSpan.FromSeconds(.5).TotalMilliseconds);

            IList<TaskInfo> currentTasks = null;
            while (timeoutMiliseconds > 0)
            {
                currentTasks = webEnvObj.CreateProxy().GetTasks(taskIdsList);
                // Ends the wait when no task differs from the target status. This is also true for
                // an empty list.
                if (!currentTasks.Any(task => task.StatusCode != statusCode))
                {
                    break;
                }
                Thread.Sleep(sleepTimeMiliseconds);
                timeoutMiliseconds -= sleepTimeMiliseconds;
            }
            return currentTasks;
        }

        [HttpPost]
        public IList<TaskInfo> CancelTasks(ItemIdsRequest request)
        {
            var tasks = request.ItemIds.Select(id => new TaskId((int)id)).ToList();
            webEnvObj.CreateProxy().CancelTasks(tasks);
            return WaitForOperation(tasks, TaskStatusCode.Canceled);
        }

        [HttpPost]
        public ManagementCvdInfo RetrieveAssociatedCvd(TaskIdRequest request)
        {
            var associatedCvds = webEnvObj.CreateProxy().GetAssociatedCvds(request.TaskId);
            // An empty list gives null, which FirstOrDefault would also give.
            var associatedCvd = (associatedCvds.Count == 0) ? null : associatedCvds.FirstOrDefault();

            return associatedCvd;
        }

        [HttpPost]
        public AddRemoveProgram[] ReviewRecordedApps(ContainerIdRequest request)
        {
            AddRemoveProgram[] addRemoveApps = null;
            var containerCharacteristics = webEnvObj.CreateProxy().GetContainerCharacteristics(request.ContainerId);
            // Returns null when either the characteristics or their machine inventory is missing.
            if (containerCharacteristics != null
                 && containerCharacteristics.MachineInventory != null)
            {
                addRemoveApps = containerCharacteristics.MachineInventory.AddRemovePrograms;
            }

            return addRemoveApps;
        }
    }

    /// <summary>
    /// Shared body for the migration, provision and layer apply actions. OnlyCompleted is forwarded
    /// unchanged to the proxy.
    /// </summary>
    public class ApplyMigrationRequest
    {
        public long[] ItemIds { get; set; }
        public bool OnlyCompleted { get; set; }
    }

    public class TaskIdRequest
    {
        public TaskId TaskId { get; set; }
    }

    public class ContainerIdRequest
    {
        public ContainerId ContainerId { get; set; }
    }
}
