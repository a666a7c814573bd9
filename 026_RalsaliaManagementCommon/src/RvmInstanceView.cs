/*
 * Serializable instance view that adds no members to RvmInstanceBase.
 */
using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class RvmInstanceView : RvmInstanceBase
    {
    }
}
