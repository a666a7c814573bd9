/*
 * Scan kinds numbered from 1, which leaves zero, the enum default, unnamed.
 */
namespace Ralsalia.Common
{
    public enum SisScanType
    {
        Online = 1,
        Regular,
        Full,
        Light
    }
}
