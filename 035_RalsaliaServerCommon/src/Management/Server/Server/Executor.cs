using System;
using Ralsalia.Common.Logger;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// Runs the admin API's operations. A licensed operation runs only after the license manager
    /// has validated the installed license, which throws when there is none or it has expired.
    /// </summary>
    public class Executor
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Executor));

        public T RunLicensed<T>(Func<T> operation, params object[] arguments)
        {
            ManagementEnvironment.LicenseManager.ValidateExpiration();
            return RunNonLicensed(operation, arguments);
        }

        public void RunLicensed(Action operation, params object[] arguments)
        {
            ManagementEnvironment.LicenseManager.ValidateExpiration();
            RunNonLicensed(operation, arguments);
        }

        public T RunNonLicensed<T>(Func<T> operation, params object[] arguments)
        {
            Log(operation, arguments);
            return operation();
        }

        public void RunNonLicensed(Action operation, params object[] arguments)
        {
            Log(operation, arguments);
            operation();
        }

        private static void Log(Delegate operation, object[] arguments)
        {
            logger.DebugFormat("Running {0} with {1} argument(s)", operation.Method.Name, arguments == null ? 0 : arguments.Length);
        }
    }
}
