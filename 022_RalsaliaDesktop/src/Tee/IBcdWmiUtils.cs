/*
 * Two boot-store calls over WMI, one returning an OS volume path and one performing a deletion.
 */
using System.Management;

namespace Ralsalia.Desktop.Tee
{
    public interface IBcdWmiUtils
    {
        string GetBootableOsVolumePath();
        bool DeleteLiveBcdStore();
    }
}
