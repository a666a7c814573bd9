/*
 * Collects what the startup sequence reports: a sticky reboot request and the description and
 * progress of the current startup step, forwarded to the marquee.
 */
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class StartupReport : IStartupReport
    {
        /// <summary>
        /// Once set by RequestReboot, the flag is never cleared by this class.
        /// </summary>
        public bool shouldReboot = false;

        public void RequestReboot()
        {
            shouldReboot = true;
        }

        public bool ShouldReboot()
        {
            return shouldReboot;
        }

        public void SetIgnitionStepDescription(string value)
        {
            T.Self.GetMarquee().CurrentIgnitionStepDescriptionResourceKey = value;
            // Resetting the parameters to an empty array keeps a previous step's format parameters
            // from being applied to the new description.
            T.Self.GetMarquee().CurrentIgnitionStepDescriptionFormatParameters = new object[0];
        }

        public void SetIgnitionStepDescriptionWithParameters(string value, object[] parameters)
        {
            T.Self.GetMarquee().CurrentIgnitionStepDescriptionResourceKey = value;
            T.Self.GetMarquee().CurrentIgnitionStepDescriptionFormatParameters = parameters;
        }

        public void SetIgnitionStepProgressToken(IProgressToken token)
        {
            T.Self.GetMarquee().SetIgnitionProgressToken(token);
        }

    }

}
