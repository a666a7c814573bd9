using System.Runtime.Serialization;
using System.Xml.Serialization;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// Contains the results returned from the server after
    /// the sent search query was executed behind the scenes.
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    [KnownType(typeof(VolumeDetails))]
    [KnownType(typeof(AssignmentDetails))]
    [KnownType(typeof(CvdDetails))]
    [KnownType(typeof(DeviceDetails))]
    [KnownType(typeof(LayerDetails))]
    [KnownType(typeof(PolicyDetails))]
    [KnownType(typeof(CollectionDetails))]
    [KnownType(typeof(CvdDownloadOnlyMigrationDetails))]
    public class QueryResult
    {
        /// <summary>
        /// Gets or sets the elements of the returned result as defined
        /// in the search query (can be null).
        /// </summary>
        [XmlElement]
        [DataMember]
        public object[] Elements { get; set; }

        /// <summary>
        /// Gets or sets the page index for this result (starts from 0).
        /// </summary>
        [DataMember]
        public int PageIndex { get; set; }

        /// <summary>
        /// Gets or sets the total number of pages available for the defined criteria.
        /// </summary>
        [DataMember]
        public int PageCount { get; set; }

        /// <summary>
        /// Gets or sets the total number of elements available for the defined criteria.
        /// </summary>
        [DataMember]
        public int TotalElements { get; set; }

        /// <summary>
        /// Gets or sets whether the next page has results (can be used by the UI).
        /// </summary>
        [DataMember]
        public bool NextPageAvailable { get; set; }
    }
}
