/*
 * Lists three user-data cache priorities; values follow declaration order, so Default is zero.
 */
namespace Web.Common.Auth
{
    public enum UserDataCachePriority
    {
        Default,
        AutoExpired,
        AbsoluteExpiry
    }
}
