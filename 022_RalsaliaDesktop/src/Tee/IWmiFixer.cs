/*
 * Named IWMIFixer in capitals; it reacts to a ManagementException and to successful queries.
 */
using System.Management;

namespace Ralsalia.Desktop.Tee
{
    public interface IWMIFixer
    {
        bool FixIfPossible(ManagementException exception);
        void NotifySuccessfulWMIQuery();
    }
}
