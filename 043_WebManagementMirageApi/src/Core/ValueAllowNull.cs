/*
 * Says whether a filter value may be null; NotNull is 0 and so the default.
 */
namespace Web.Management.MirageApi.Core
{
    public enum ValueAllowNull
    {
        NotNull,
        Nullable
    }
}
