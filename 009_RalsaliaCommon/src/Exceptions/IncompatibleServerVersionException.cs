/*
 * Thrown when this server's version differs from the cluster's; the message states both version
 * strings.
 */
namespace Ralsalia.Common.Exceptions
{
    public class IncompatibleServerVersionException : FatalException
    {
        public IncompatibleServerVersionException(string myVersion, string clusterVersion)
            : base(string.Format("Server version is {0}, but expected to be {1}", myVersion, clusterVersion), null)
        {

        }    
    }
}
