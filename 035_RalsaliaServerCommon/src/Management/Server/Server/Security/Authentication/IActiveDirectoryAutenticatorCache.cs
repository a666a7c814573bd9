/*
 * Caches a yes-or-no role result per role and SID, and can clear all entries or one role's.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Security.Authentication
{
    public interface IActiveDirectoryAutenticatorCache
    {
        bool? GetCachedResult(string role, string sid);
        void StoreCachedResult(string role, string sid, bool result);
        void Clear();
        void ClearByRole(string role);
    }
}
