using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Web.Management.Core.Utils
{
    /// <summary>
    /// Use this class to apply common filters.
    /// </summary>
    public static class FilterUtils
    {
        /*-- Utility functions --*/

        /// <summary>
        /// Decorates <paramref name="pageProperties"/> with the given filter.
        /// </summary>
        /// <param name="pageProperties">default page properties.</param>
        /// <param name="filterExpression">raw filter expression.</param>
        public static void DecorateFilter(PageProperties pageProperties,
            FilterExpression filterExpression)
        {
            // The given expression comes first; any filter already on the page is appended as a
            // further AND term, so both must match.
            var newFilter = FilterExpressions.And(filterExpression);
            if (pageProperties.Filter != null)
            {
                // A null existing filter is skipped, leaving an AND with the given expression as
                // its only term.
                newFilter.FilterExpressions.Add(pageProperties.Filter);
            }

            // The page filter is replaced, so calling this again nests the previous AND inside a
            // new one.
            pageProperties.Filter = newFilter;
        }

        ///** CVD filters **/
        /// <summary>
        /// A filter which can be used to filter for CVDs which are pending.
        /// Different sets of pending CVDs for RPM/PMC/IMG are examples of
        /// such filters.
        /// </summary>
        public static FilterExpression AdministratorPendingDevices
        {
            get
            {
                // An AND with no terms, so this filter adds no condition of its own.
                return new FilterAndExpression();
            }
        }

        /// <summary>
        /// A filter which can be used to filter for CVDs which are pending.
        /// Different sets of pending CVDs for RPM/PMC/IMG are examples of
        /// such filters.
        /// </summary>
        public static FilterExpression ProtectionManagerPendingDevices
        {
            get
            {
                // Both OR groups must hold: the device is not archived or its restore status is
                // not 2, and its framework version is not 13.
                return new FilterAndExpression(
                    // Filter == (NotArchived) or (NotBlocked)
                    new FilterOrExpression(
                        // Not archived.
                        new FilterDescription(ElementProperties.CONTAINER_ARCHIVED, QueryFilterOperator.Eq, false),
                        // Device restore... blocked?
                        new FilterDescription(ElementProperties.CONTAINER_PENDING_STATE, QueryFilterOperator.Neq, 2)
                                          ),
                    new FilterOrExpression(
                        // Lagging reference.
                        new FilterDescription(ElementProperties.CONTAINER_FRAMEWORK_VERSION, QueryFilterOperator.Neq, 13)
                                          )
                );
            }
        }

        /// <summary>
        /// A filter which can be used to filter for CVDs which are pending.
        /// Different sets of pending CVDs for RPM/PMC/IMG are examples of
        /// such filters.
        /// </summary>
        public static FilterExpression ImageManagerPendingDevices
        {
            get
            {
                // Matches every device whose restore status is not 2.
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.CONTAINER_PENDING_STATE, QueryFilterOperator.Neq, 2)
                );
            }
        }

        /// <summary>
        /// A filter which can be used to filter for CVDs which are archived.
        /// </summary>
        public static FilterExpression ArchivedCvds
        {
            get
            {
                // Matches devices that have an archival date.
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.CVD_ARCHIVE_DATE, QueryFilterOperator.Neq, null));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for CVDs which are in pending restore mode.
        /// </summary>
        public static FilterExpression PendingRestoreCvds
        {
            get
            {
                // Matches devices whose session status is 2.
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.CVD_CONTAINER_PENDING_STATE, QueryFilterOperator.Eq, 2));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for CVDs which are regular CVDs that are assigned to some user.
        /// </summary>
        public static FilterExpression AssignedCvds
        {
            get
            {
                // All three must hold: no archival date, a session status other than 2, and not a
                // reference device.
                return new FilterAndExpression(new FilterDescription(ElementProperties.CVD_ARCHIVE_DATE, QueryFilterOperator.Eq, null),
                                               new FilterDescription(ElementProperties.CVD_CONTAINER_PENDING_STATE, QueryFilterOperator.Neq, 2),
                                               new FilterDescription(ElementProperties.CVD_IS_REFERENCE, QueryFilterOperator.Eq, false));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for CVDs which are references.
        /// </summary>
        public static FilterExpression ReferencedCvds
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.CVD_IS_REFERENCE, QueryFilterOperator.Eq, true));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for CVDs which are archived reference CVDs.
        /// </summary>
        public static FilterExpression ArchivedReferenceCvds
        {
            get
            {
                // Reference devices that have an archival date; both terms must match.
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.CVD_IS_REFERENCE, QueryFilterOperator.Eq, true),
                    new FilterDescription(ElementProperties.CVD_ARCHIVE_DATE, QueryFilterOperator.Neq, null));
            }
        }

        ///** Base layer filters **/
        /// <summary>
        /// A filter which can be used to filter for base layers.
        /// </summary>
        public static FilterExpression BaseLayers
        {
            get
            {
                // Base layer type 0; AppLayers uses 1 on the same property.
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.BASE_IMAGE_LAYER_TYPE, QueryFilterOperator.Eq, 0));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for App layers.
        /// </summary>
        public static FilterExpression AppLayers
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.BASE_IMAGE_LAYER_TYPE, QueryFilterOperator.Eq, 1));
            }
        }

        /** Task filters **/
        /// <summary>
        /// A filter which can be used to filter for task done.
        /// </summary>
        public static FilterExpression TaskDone
        {
            get
            {
                // The job status is compared as a byte, so the value is cast to byte; the other
                // task filters use the same cast.
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.TASK_STATUS, QueryFilterOperator.Eq, (byte)4));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for task failed.
        /// </summary>
        public static FilterExpression TaskFailed
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.TASK_STATUS, QueryFilterOperator.Eq, (byte)0));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for task canceled.
        /// </summary>
        public static FilterExpression TaskCanceled
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.TASK_STATUS, QueryFilterOperator.Eq, (byte)1));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for task running.
        /// </summary>
        public static FilterExpression TasRunning
        {
            get
            {
                // The property name is used as it stands by callers, so renaming it changes the
                // public surface.
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.TASK_STATUS, QueryFilterOperator.Eq, (byte)2));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for task paused.
        /// </summary>
        public static FilterExpression TaskPaused
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.TASK_STATUS, QueryFilterOperator.Eq, (byte)3));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for assignment Pending.
        /// </summary>
        public static FilterExpression AssignmentPending
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, 0));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for assignment Downloading.
        /// </summary>
        public static FilterExpression AssignmentDownloading
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, 1));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for assignment Committing.
        /// </summary>
        public static FilterExpression AssignmentCommitting
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, 2));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for assignment Done.
        /// </summary>
        public static FilterExpression AssignmentDone
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, 3));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for assignment Blocked.
        /// </summary>
        public static FilterExpression AssignmentBlocked
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, 4));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for assignment Throttled.
        /// </summary>
        public static FilterExpression AssignmentThrottled
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, 5));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for assignment Rejected.
        /// </summary>
        public static FilterExpression AssignmentRejected
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, 6));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for assignment Cancelled.
        /// </summary>
        public static FilterExpression AssignmentCancelled
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, 7));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for assignment PendingBiCopy.
        /// </summary>
        public static FilterExpression AssignmentPendingBiCopy
        {
            get
            {
                // Value 8 is not covered by any assignment filter here.
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, 9));
            }
        }

        ///** Event severity filters **/
        /// <summary>
        /// A filter which can be used to filter for EventSeverity.Critical.
        /// </summary>
        public static FilterExpression EventSeverityCritical
        {
            get
            {
                // Compares against the enum value itself rather than an integer.
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.EVENT_SEVERITY, QueryFilterOperator.Eq, EventSeverity.Critical));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for EventSeverity.Warning.
        /// </summary>
        public static FilterExpression EventSeverityWarning
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.EVENT_SEVERITY, QueryFilterOperator.Eq, EventSeverity.Warning));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for EventSeverity.Info.
        /// </summary>
        public static FilterExpression EventSeverityInfo
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.EVENT_SEVERITY, QueryFilterOperator.Eq, EventSeverity.Info));
            }
        }

        /// <summary>
        /// A filter which can be used to filter for EventSeverity.Detailed.
        /// </summary>
        public static FilterExpression EventSeverityDetailed
        {
            get
            {
                return new FilterAndExpression(
                    new FilterDescription(ElementProperties.EVENT_SEVERITY, QueryFilterOperator.Eq, EventSeverity.Detailed));
            }
        }

        /// <summary>
        /// Matches when the property equals any one of the allowed OS versions.
        /// </summary>
        public static FilterExpression FilterOrExpression(ElementProperties filterProperty, IList<OSVersion> allowedOses)
        {
            return new FilterOrExpression(GetFilterDescriptions(filterProperty, allowedOses));
        }

        private static FilterDescription[] GetFilterDescriptions(ElementProperties filterProperty, IList<OSVersion> allowedOses)
        {
            // Each allowed OS becomes one equality description against the given property.
            var fd = global::Management.ClientCommon.FilterHelper.GetFiltersForOses(
                filterProperty, QueryFilterOperator.Eq, allowedOses);

            return fd;
        }
    }
}
