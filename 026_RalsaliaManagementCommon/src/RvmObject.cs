/*
 * Empty data-contract base type; ActiveDirectoryEntity extends it and inherits no members from it.
 */
using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
   [DataContract]
    public class RvmObject
   {
       
    }
}
