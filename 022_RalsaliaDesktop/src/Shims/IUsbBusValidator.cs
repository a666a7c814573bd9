/*
 * Bool check of a service given class and filter details, plus file purging through an
 * IPivotDrafter.
 */
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    public interface IUsbBusValidator
    {
        bool ValidateService(string serviceName, string classKeySuffix, bool isFilter, string deviceClass);
        void PurgeFiles(IPivotDrafter pivotDrafter);
    }    
}
