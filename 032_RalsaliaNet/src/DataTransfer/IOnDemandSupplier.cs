/*
 * Requests one file by path, data signature, size and source.
 */
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.DataTransfer
{
    public interface IOnDemandSupplier
    {
        void DemandFile(string path, Signature dataSignature, long size, int source);
    }
}
