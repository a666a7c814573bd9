/*
 * Version filter tagged CVD_MACHINE_VERSION that passes "id", "machineVersionMajor" and
 * "machineVersionMinor" to the image-version base and pages through a PvdVersionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CVD_MACHINE_VERSION)]
    public class PvdMachineVersionQueryFilter : ImageVersionQueryFilter
    {
        public PvdMachineVersionQueryFilter()
            : base("id", "machineVersionMajor", "machineVersionMinor", ElementProperties.CVD_MACHINE_VERSION)
        {
            PageGetter = new PvdVersionPageGetter(this);
        }
    }
}
