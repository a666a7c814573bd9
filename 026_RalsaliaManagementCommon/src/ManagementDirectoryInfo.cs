using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class ManagementDirectoryInfo : ManagementFileSystemElementInfo
    {
    }
}
