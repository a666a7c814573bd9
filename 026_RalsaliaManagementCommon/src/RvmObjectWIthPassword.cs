/*
 * Abstract serializable base that requires each derived object to expose a password and its salt
 * as data members.
 */
using System.Runtime.Serialization;
using Ralsalia.Common.SerializedObjects;


namespace Ralsalia.Management.Common
{
    [DataContract]
    public abstract class RvmObjectWIthPassword : RvmObject
    {
        [DataMember]
        public abstract string Password { get; set; }

        [DataMember]
        public abstract string PasswordSalt { get; set; }
    }
}
