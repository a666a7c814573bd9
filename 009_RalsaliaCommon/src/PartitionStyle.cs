/*
 * Partition style codes, with UNKNOWN fixed at 0x3E7, apart from the dense range 0 to 2.
 */
namespace Ralsalia.Common
{
    public enum PartitionStyle : uint
    {
        PARTITION_STYLE_MBR = 0,
        PARTITION_STYLE_GPT = 1,
        PARTITION_STYLE_RAW = 2,
        PARTITION_STYLE_UNKNOWN = 0x3E7
    }
}
