/*
 * Wraps certificate import, export, listing and deletion. Each call opens its own web RVM proxy in
 * a using block, so the proxy is disposed when the call returns. Only import passes a session
 * token to the proxy.
 */
using System.Collections.Generic;
using System.Text;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Management.Common;
using Web.Common.WebEnv;

namespace Web.Management.Services.Rvm.Ver1_0
{
  public class CertificatesService : BaseRvmService
  {
    public CertificatesService(IWebEnv webEnv) : base(webEnv)
    {
    }

    public IList<Certificate> ImportCertificates(string certFile, SessionToken token)
    {
      using (var rvmProxy = webEnvObj.CreateWebRvmProxy(token))
      {
        // The certificate text is sent as its UTF-8 bytes.
        return rvmProxy.ImportCertificate(Encoding.UTF8.GetBytes(certFile));
      }
    }

    public void DeleteCertificates(IList<long> ids)
    {
      using (var rvmProxy = webEnvObj.CreateWebRvmProxy())
      {
        rvmProxy.DeleteCertificates(ids);
      }
    }

    public IList<Certificate> ExportCertificates(long id)
    {
      using (var rvmProxy = webEnvObj.CreateWebRvmProxy())
      {
        // The single id is wrapped in a one-item list, and the list the proxy returns is passed
        // back as it is.
        IList<long> ids = new List<long> {id};
        return rvmProxy.GetCertificates(ids);
      }
    }

    public IList<Certificate> GetAllCertificates()
    {
      using (var rvmProxy = webEnvObj.CreateWebRvmProxy())
      {
        return rvmProxy.GetAllCertificates();
      }
    }
  }
}
