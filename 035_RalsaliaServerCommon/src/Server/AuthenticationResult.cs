/*
 * Three outcomes of authentication: new, existing or rejected.
 */
namespace Ralsalia.Server.Common.Server
{
    public enum AuthenticationResult
    {
        New,
        Existing,
        Rejected
    }
}
