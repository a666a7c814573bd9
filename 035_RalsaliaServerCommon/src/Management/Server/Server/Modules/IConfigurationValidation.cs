/*
 * Contract that compares new configuration key-value pairs against the existing ones and returns a
 * list of ValidationProblem entries.
 */
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IConfigurationValidation
    {
        IList<ValidationProblem> ValidateConfigParams(IDictionary<string, string> newConfigParams, IDictionary<string, string> existingConfigParams);
    }
}
