/*
 * Serves assignment grids and assignment actions by turning client grid parameters into page
 * properties and passing them to a fresh web proxy per call. The "current" variants narrow results
 * to non-obsolete assignments, and the task variant narrows them to one task id. Each wraps the
 * client filter in an AND node before paging. The three apply actions forward item ids and an
 * only-completed flag, then pause briefly before returning. A count action reports devices with
 * ongoing assignments.
 */
#region Imports

using System;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.Core.Search;

#endregion

namespace Web.Management.Controllers
{
    public class AssignmentController : BaseApiController
    {
        #region Nested type: ItemIdsRequest

        public class ItemIdsRequest
        {
            public long[] ItemIds { get; set; }
        }

        #endregion

        #region Public methods
        [HttpPost]
        public QueryPage<AssignmentInfo> NextAssignments(GridParams gridParams, bool currentOnly = false)
        {
            // currentOnly adds the non-obsolete condition on top of the client filter; otherwise
            // the grid parameters are paged unchanged.
            PageProperties pageProperties = null;
            if (currentOnly)
            {
                pageProperties = GetCurrentOnlyPageProperties(gridParams);
            }
            else
            {
                pageProperties = GetPageProperties(gridParams);
            }
            
            logger.TraceFormat("Next NextAssignments. Page properties: {0}", pageProperties);
            var page = webEnvObj.CreateProxy().NextAssignments(pageProperties);

            return page;
        }

        [HttpPost]
        public QueryPage<AssignmentInfo> NextCollectionAssignments(GridParams gridParams, int collectionId, bool currentOnly = false)
        {
            PageProperties pageProperties = null;
            if (currentOnly)
            {
                pageProperties = GetCurrentOnlyPageProperties(gridParams);
            }
            else
            {
                pageProperties = GetPageProperties(gridParams);
            }
            
            logger.TraceFormat("Next NextAssignments. Page properties: {0}", pageProperties);
            var page = webEnvObj.CreateProxy().NextCollectionAssignments(pageProperties, collectionId);

            return page;
        }

        [HttpPost]
        public QueryPage<AssignmentInfo> NextCurrentAssignments(GridParams gridParams)
        {
            // Builds AND(ASSIGNMENT_OBSOLETE == false, client filter). For example, a client
            // filter F gives AND(obsolete == false, F), and no filter gives AND(obsolete ==
            // false), so the result is never left unfiltered on obsolete.
            var orExpression = new FilterData { Field = NewFilterExpressionBuilder.And };
            var onlyActiveFilter = new FilterData { Field = (int)Ralsalia.Common.ElementProperties.ASSIGNMENT_OBSOLETE, Operator = (int)QueryFilterOperator.Codes.Eq, Value = false };
            if (gridParams.FilterData != null)
            {
                orExpression.Children = new[] { onlyActiveFilter, gridParams.FilterData };   
            }
            else
            {
                orExpression.Children = new[] { onlyActiveFilter };    
            }
            
            // Overwrites the caller's FilterData, so the same GridParams object, if reused, would
            // carry the wrapped filter into any later call.
            gridParams.FilterData = orExpression;

            var pageProperties = GetPageProperties(gridParams);
            
            logger.TraceFormat("Next Current Assignments. Page properties: {0}", pageProperties);
            var page = webEnvObj.CreateProxy().NextAssignments(pageProperties);

            return page;
        }

        [HttpPost]
        public QueryPage<AssignmentInfo> NextTaskAssignments(GridParams gridParams, int taskId)
        {
            // Same AND wrapping as for current assignments, but the fixed condition is
            // ASSIGNMENT_TASK_ID equal to the route's taskId.
            var orExpression = new FilterData { Field = NewFilterExpressionBuilder.And };
            var taskIdFilter = new FilterData { Field = (int)Ralsalia.Common.ElementProperties.ASSIGNMENT_TASK_ID, Operator = (int)QueryFilterOperator.Codes.Eq, Value = taskId };
            if (gridParams.FilterData != null)
            {
                orExpression.Children = new[] { taskIdFilter, gridParams.FilterData };   
            }
            else
            {
                orExpression.Children = new[] { taskIdFilter };    
            }
            

            gridParams.FilterData = orExpression;

            var pageProperties = GetPageProperties(gridParams);
            
            logger.TraceFormat("Next Assignments for task {0}. Page properties: {1}", taskId, pageProperties);
            var page = webEnvObj.CreateProxy().NextAssignments(pageProperties);

            return page;
        }

        /// <summary>
        /// Forwards the ids unchanged; unlike its neighbours this action carries no HttpPost
        /// attribute, so the framework's default verb rules apply.
        /// </summary>
        public void CancelLayerAssignments(ItemIdsRequest request)
        {
            webEnvObj.CreateProxy().CancelLayerAssignments(request.ItemIds);
        }
        /// <summary>
        /// Request body for the apply actions: the items to act on and whether only completed
        /// assignments are applied.
        /// </summary>
        public class ItemIdsWithBool
        {
            public long[] ItemIds { get; set; }            
            public bool OnlyCompleted { get; set; }
        }
        [HttpPost]
        public void ApplyMigrationAssignments(ItemIdsWithBool request)
        {
            webEnvObj.CreateProxy().ApplyMigrationAssignments(request.ItemIds, request.OnlyCompleted);
            // The apply request is forwarded first, and only then does the action pause for one
            // second before the HTTP response is sent.
            WaitForApplyingMigration();
        }

        [HttpPost]
        public void ApplyProvisioningAssignments(ItemIdsWithBool request)
        {
            webEnvObj.CreateProxy().ApplyProvisioningAssignments(request.ItemIds, request.OnlyCompleted);
            WaitForApplyingMigration();
        }

        [HttpPost]
        public void ApplyLayerAssignments(ItemIdsWithBool request)
        {
            webEnvObj.CreateProxy().ApplyLayerDownloadAssignment(request.ItemIds, request.OnlyCompleted);
            WaitForApplyingMigration();
        }

        [HttpPost]
        public int NumberOfCvdsWithOngoingAssignmentsCount(ItemIdsRequest request)
        {
            // Each raw id is wrapped as a PvdId before the proxy counts devices that still have
            // ongoing assignments.
            return webEnvObj.CreateProxy().GetNumberOfCvdsWithOngoingAssignmentsCount(request.ItemIds.Select(id => new PvdId(id)).ToList());
        }
        /// <summary>
        /// Shares the non-obsolete AND wrapping with NextCurrentAssignments and likewise replaces
        /// gridParams.FilterData before paging.
        /// </summary>
        private PageProperties GetCurrentOnlyPageProperties(GridParams gridParams)
        {
            var orExpression = new FilterData { Field = NewFilterExpressionBuilder.And };
            var onlyActiveFilter = new FilterData { Field = (int)Ralsalia.Common.ElementProperties.ASSIGNMENT_OBSOLETE, Operator = (int)QueryFilterOperator.Codes.Eq, Value = false };
            if (gridParams.FilterData != null)
            {
                orExpression.Children = new[] { onlyActiveFilter, gridParams.FilterData };   
            }
            else
            {
                orExpression.Children = new[] { onlyActiveFilter };    
            }
            
            gridParams.FilterData = orExpression;

            return GetPageProperties(gridParams);
        }
        /// <summary>
        /// Blocks the request thread for one second; any exception raised by the sleep is discarded
        /// so the caller always returns normally.
        /// </summary>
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
        
        #endregion
    }
}
