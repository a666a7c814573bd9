/*
 * Reads the list of OUs, reads the current OU and updates it through the RVM, opening and
 * disposing a fresh web RVM proxy for each call. UpdateOu hands back the proxy's assignment
 * compatibility validation result unchanged.
 */
using System.Collections.Generic;
using Ralsalia.Management.Common;
using Web.Common.WebEnv;

namespace Web.Management.Services.Rvm.Ver1_0
{
  public class UtilService : BaseRvmService
  {
    public UtilService(IWebEnv webEnv) : base(webEnv)
    {
    }

    public IEnumerable<string> GetAllOus()
    {
      using (var rvmProxy = webEnvObj.CreateWebRvmProxy())
      {
        return rvmProxy.GetAllOus();
      }
    }

    public AssignmentCompatibilityValidationResult UpdateOu(string ou)
    {
      using (var rvmProxy = webEnvObj.CreateWebRvmProxy())
      {
        return rvmProxy.UpdateOu(ou);
      }
    }

    public string GetOu()
    {
      using (var rvmProxy = webEnvObj.CreateWebRvmProxy())
      {
        return rvmProxy.GetOu();
      }
    }
  }
}
