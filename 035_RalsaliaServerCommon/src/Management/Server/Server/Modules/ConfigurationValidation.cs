using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Checks configuration parameters about to be set against the names ConfigParameter declares:
    /// a name it does not declare is refused, and a changed value of a parameter that the servers
    /// read only when they start (no NoRestartNeeded mark) warns that they must be restarted.
    /// </summary>
    public class ConfigurationValidation : IConfigurationValidation
    {
        public IList<ValidationProblem> ValidateConfigParams(IDictionary<string, string> newConfigParams, IDictionary<string, string> existingConfigParams)
        {
            var problems = new List<ValidationProblem>();
            foreach (KeyValuePair<string, string> param in newConfigParams)
            {
                if (string.IsNullOrEmpty(param.Key) || !ConfigParameter.ParameterExists(param.Key))
                {
                    problems.Add(new ValidationProblem
                        {
                            Code = ValidationProblemCode.BadConfigName,
                            Blocking = true,
                            TitleKey = "BadConfigNameDescription",
                            TitleArguments = new[] { param.Key },
                            ErrorKey = "BadConfigNameResolution",
                            ErrorArugments = new[] { param.Key }
                        });
                    continue;
                }
                string existing;
                bool changed = !existingConfigParams.TryGetValue(param.Key, out existing) || existing != param.Value;
                if (changed && ConfigParameter.IsRestartRequired(param.Key))
                {
                    problems.Add(new ValidationProblem
                        {
                            Code = ValidationProblemCode.ConfigRestartRequired,
                            Blocking = false,
                            TitleKey = "ConfigRestartRequiredDescription",
                            TitleArguments = new[] { param.Key },
                            ErrorKey = "ConfigRestartRequiredResolution",
                            ErrorArugments = new[] { param.Key }
                        });
                }
            }
            return problems;
        }
    }
}
