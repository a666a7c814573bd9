using System.Runtime.Serialization;
using System.Xml.Serialization;


namespace Web.Management.MirageApi.Query
{
    /// <summary>
    /// Holds the details of a query to perform in web server
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.query")]
    public class QueryDefinition
    {
        /// <summary>
        /// Gets or sets the filter of the query.
        /// </summary>
        [DataMember]
        public QueryFilter Filter { get; set; }

        /// <summary>
        /// Gets or sets the require page (first page is 1).
        /// </summary>
        [DataMember]
        public int Page
        {
            // Page is 1-based, while QueryResult.PageIndex counts from 0. A request for Page 1 is
            // answered with PageIndex 0.
            get { return pageField; }
            set { pageField = value; }
        }
        /// <summary>
        /// The DataContractSerializer skips field initializers, so this default of 1 holds only for
        /// instances built in code. A deserialized request without Page arrives as 0.
        /// </summary>
        private int pageField = 1;
    }
}
