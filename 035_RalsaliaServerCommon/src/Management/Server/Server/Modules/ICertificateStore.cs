/*
 * Contract for certificates keyed by long ids. Adding from raw file bytes returns the resulting
 * Certificate list, and retrieval and deletion take lists of ids.
 */
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface ICertificateStore
    {
        IList<Certificate> AddCertificates(byte[] certificatefile);
        IList<Certificate> GetAllCertificates();
        IList<Certificate> GetCertificates(IList<long> certificateIds);
        void DeleteCertificates(IList<long> certificateIds);
    }
}
