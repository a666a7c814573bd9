/*
 * Declares a data-contract type that adds nothing to RvmInstanceBase.
 */
using System.Runtime.Serialization;
using Ralsalia.Common;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class RvmInstance : RvmInstanceBase
    {
        public RvmInstance()
        {
        }
    }
}
