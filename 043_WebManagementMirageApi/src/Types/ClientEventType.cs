/*
 * An obsolete data-contract enum of client event codes, backed by long, with explicit values 71
 * and 62 listed out of numeric order.
 */
using System;
using System.Runtime.Serialization;
using Web.Management.MirageApi.Core;

namespace Web.Management.MirageApi.Types
{
    [DataContract(Namespace = Constants.NamespaceTypes)]
    [Obsolete]
    public enum ClientEventType : long
    {
        [EnumMember]
        CLIENT_PROGRESS = 71,
        [EnumMember]
        JOIN_DOMAIN = 62
    }
}
