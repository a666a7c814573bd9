/*
 * Keeps the rows of a filter control and merges them into one AND query. Each row carries a filter
 * description, a filter expression, or both. FiltersControlRows stores the rows in a SyncList.
 * GetQueryExpression walks that list under its read lock and adds each row's expression when one
 * is present, otherwise its description, to a new FilterAndExpression. The KnownType attributes
 * name the types the data contract serializer must accept for the rows and the values they hold.
 */
using System;
using System.Runtime.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Filter;

namespace Ralsalia.Management.Common {

    [Serializable]
    [DataContract]
    public class FilterDescriptionOrFilterExpression {
        /// <summary>
        /// These fields are set only by the constructors, and DataMember on private fields lets the
        /// serializer fill them directly.
        /// </summary>
        [DataMember] private readonly FilterDescription description = null;
        [DataMember] private readonly FilterExpression expression = null;

        public FilterDescription FilterDescription {
            get {
                return description;
            }
        }

        public FilterExpression FilterExpression {
            get {
                return expression;
            }
        }

        /// <summary>
        /// When both are given, GetQueryExpression uses the expression and ignores the description.
        /// </summary>
        public FilterDescriptionOrFilterExpression(FilterDescription description, FilterExpression expression) {
            this.description = description;
            this.expression = expression;
        }

        /// <summary>
        /// The expression stays null, so this row contributes its description to the query.
        /// </summary>
        public FilterDescriptionOrFilterExpression(FilterDescription description) {
            this.description = description;
        }
    }

    [Serializable]
    [DataContract]
    [KnownType(typeof(FilterAndExpression))]
    [KnownType(typeof(FilterOrExpression))]
    [KnownType(typeof(FilterNandExpression))]
    [KnownType(typeof(FilterNorExpression))]
    [KnownType(typeof(String[]))]
    [KnownType(typeof(Ralsalia.Common.SerializedObjects.ImageVersion))]
    [KnownType(typeof(Ralsalia.Common.SerializedObjects.ContainerServiceStatusInfo))]
    [KnownType(typeof(Ralsalia.Common.Events.EventSeverity))]
    [KnownType(typeof(Ralsalia.Common.Events.EventType))]
    [KnownType(typeof(Ralsalia.Common.SerializedObjects.ContainerCompositeState))]
    [KnownType(typeof(Ralsalia.Common.SerializedObjects.ProxyState))]
    [KnownType(typeof(Ralsalia.Common.SerializedObjects.VolumeState))]
    [KnownType(typeof(Ralsalia.Common.SerializedObjects.VolumeUserState))]
    [KnownType(typeof(Ralsalia.Common.SerializedObjects.ReportType))]
    [KnownType(typeof(Ralsalia.Common.SerializedObjects.ReportStatus))]
    [KnownType(typeof(FilterDescriptionOrFilterExpression))]
    [KnownType(typeof(SyncList<>))]
    [KnownType(typeof(SyncList<FilterDescriptionOrFilterExpression>))]
    [KnownType(typeof(CvdNameFilterDescription))]
    [KnownType(typeof(CvdPolicyNameFilterDescription))]
    [KnownType(typeof(CvdPolicyVersionFilterDescription))]
    public class FiltersControlRows {
        public FiltersControlRows() {
            // Each new instance gets its own list.
            RowDescriptions = new SyncList<FilterDescriptionOrFilterExpression>("RowDescriptions", 100);
        }

        [DataMember]
        public SyncList<FilterDescriptionOrFilterExpression>
            RowDescriptions { get; set; }

        public FilterAndExpression GetQueryExpression() {
            FilterAndExpression and = FilterExpressions.And();
            // The read lock is held for the whole enumeration, and the finally block releases it
            // even if an Add throws.
            RowDescriptions.EnterReadLock();
            try {
                foreach (FilterDescriptionOrFilterExpression fd in RowDescriptions) {
                    // Example: rows [description A alone, description B with expression X] give
                    // FilterDescriptions [A] and FilterExpressions [X]. A row with neither set
                    // adds a null description.
                    if (fd.FilterExpression == null) {
                        and.FilterDescriptions.Add(fd.FilterDescription);
                    } else {
                        and.FilterExpressions.Add(fd.FilterExpression);
                    }
                }
            } finally {
                RowDescriptions.ExitReadLock();
            }
            return and;
        }
    }
}
