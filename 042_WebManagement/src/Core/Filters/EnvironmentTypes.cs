/*
 * Two-valued enum that tells real environments apart from test environments.
 */
namespace Web.Management.Core.Filters
{
    public enum EnvironmentTypes
    {
        Real,
        Test
    }
}
