using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class ManagementFileInfo : ManagementFileSystemElementInfo
    {
        [DataMember]
        public long Size { get; set; }

        public Ralsalia.Common.Signatures.Signature DataSignature { get; set; }
    }
}
