/*
 * Startup progress reporting: set the ignition step description, optionally with parameters,
 * attach a progress token, and request or query a reboot.
 */
using Ralsalia.Agent;

namespace Ralsalia.Desktop.Common
{
    public interface IStartupReport
    {
        void SetIgnitionStepDescription(string description);

        void SetIgnitionStepDescriptionWithParameters(string description, object[] parameters);

        void RequestReboot();

        bool ShouldReboot();

        void SetIgnitionStepProgressToken(IProgressToken token);
    }
}
