// Stand-in for WUApiLib.UpdateSession (Windows Update Agent COM interop, Windows only). Not bound
// to the agent's COM object: a session object created from the "Microsoft.Update.Session" ProgID
// does not cast to it, so a search through this stand-in fails and its caller reports the failure.
namespace WUApiLib
{
    public interface UpdateSession
    {
        IUpdateSearcher CreateUpdateSearcher();
    }
}
