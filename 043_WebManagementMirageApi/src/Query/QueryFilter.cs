/*
 * Wire types for query filters: an abstract QueryFilter base and five value filters, each pairing
 * a FilterField with an object Value under one fixed operator. The operator is a computed property
 * with no DataMember, so it is never serialized; the concrete class that is received decides it.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

using DocAttributes;
using Web.Management.MirageApi.Types;

using Ralsalia.Common.Filter;

namespace Web.Management.MirageApi.Query
{
    /// <summary>
    /// Known types let the data contract serializer accept these subclasses wherever a QueryFilter
    /// is declared, and accept the listed value types in the object-typed Value members. A new
    /// filter or value type must be added here, or deserialization fails.
    /// </summary>
    [KnownType(typeof(ImageId))]
    [KnownType(typeof(Id))]
    [KnownType(typeof(OsVersion))]
    [KnownType(typeof(ImageVersion))]
    [KnownType(typeof(QueryFilterEquals))]
    [KnownType(typeof(QueryFilterNotEquals))]
    [KnownType(typeof(QueryFilterBeginsWith))]
    [KnownType(typeof(QueryFilterEndsWith))]
    [KnownType(typeof(QueryFilterContains))]
    [KnownType(typeof(QueryFilterAnd))]
    [KnownType(typeof(QueryFilterOr))]
    [KnownType(typeof(ClientState))]
    [DataContract(Namespace = "evteto.mirage.mit.query")]
    public abstract class QueryFilter
    {
        protected QueryFilter()
        {
        }
    }

    [DataContract(Namespace = "evteto.mirage.mit.query")]
    public class QueryFilterEquals : QueryFilter, IQueryValueFilter
    {
        public QueryFilterOperator Operator
        {
            // A received QueryFilterEquals always reports Eq; there is no setter, so the operator
            // cannot change.
            get { return QueryFilterOperator.Eq; }
        }

        [DataMember]
        public FilterField Field { get; set; }

        /// <summary>
        /// Declared as object, so its runtime type must be one of the known types listed on
        /// QueryFilter.
        /// </summary>
        [DataMember]
        public object Value { get; set; }
    }

    [DataContract(Namespace = "evteto.mirage.mit.query")]
    public class QueryFilterNotEquals : QueryFilter, IQueryValueFilter
    {
        public QueryFilterOperator Operator
        {
            get { return QueryFilterOperator.Neq; }
        }

        [DataMember]
        public FilterField Field { get; set; }

        [DataMember]
        public object Value { get; set; }
    }

    [DataContract(Namespace = "evteto.mirage.mit.query")]
    public class QueryFilterBeginsWith : QueryFilter, IQueryValueFilter
    {
        public QueryFilterOperator Operator
        {
            get { return QueryFilterOperator.Begins; }
        }

        [DataMember]
        public FilterField Field { get; set; }

        [DataMember]
        public object Value { get; set; }
    }

    [DataContract(Namespace = "evteto.mirage.mit.query")]
    [Since("5.2.0")]
    public class QueryFilterEndsWith : QueryFilter, IQueryValueFilter
    {
        public QueryFilterOperator Operator
        {
            get { return QueryFilterOperator.Ends; }
        }

        [DataMember]
        public FilterField Field { get; set; }

        [DataMember]
        public object Value { get; set; }
    }

    [DataContract(Namespace = "evteto.mirage.mit.query")]
    public class QueryFilterContains : QueryFilter, IQueryValueFilter
    {
        public QueryFilterOperator Operator
        {
            get { return QueryFilterOperator.Contains; }
        }

        [DataMember]
        public FilterField Field { get; set; }

        [DataMember]
        public object Value { get; set; }
    }
}
