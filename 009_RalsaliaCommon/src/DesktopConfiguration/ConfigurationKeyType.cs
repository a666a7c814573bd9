/*
 * Value type of a configuration key, with NotSpecified as zero.
 */
namespace Ralsalia.Common.DesktopConfiguration
{
    public enum ConfigurationKeyType
    {
        NotSpecified = 0,
        Integer,
        Boolean,
        Long,
        Double,
        String,
        MultiString,
    }
}
