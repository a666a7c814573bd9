/*
 * Reports a pass or fail verdict, plus an error string and a details text.
 */
namespace Ralsalia.Server.Common.Management.Server.Services
{
    public interface IVolumeCompatibility
    {
        bool Pass();
        string ErrorString();
	    string Details();
    }
}
