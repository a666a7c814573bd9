/*
 * Carries an array of column values as a single data-contract member.
 */
using System;
using System.Runtime.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    [DataContract]
    public class QueryProjectionsResult
    {
        [DataMember]
        public ProjectionTypeWrapperBase[] ColumnValues { get; set; }
    }
}
