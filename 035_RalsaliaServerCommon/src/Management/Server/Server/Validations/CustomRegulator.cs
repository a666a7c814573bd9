using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// The validations configuration (the "customValidationConfig" setting) that installation
    /// stores by default: one line for each flow of IRegulator, "Flow=Type,Type,...", with the
    /// validator types the default Regulator checks before it.
    /// </summary>
    public static class CustomRegulator
    {
        public static string DefaultConfig
        {
            get
            {
                var regulator = new Regulator();
                var config = new StringBuilder();
                foreach (MethodInfo method in typeof(IRegulator).GetMethods())
                {
                    var flow = (FlowEnumerationAttribute)method.GetCustomAttributes(typeof(FlowEnumerationAttribute), false).FirstOrDefault();
                    if (flow == null || method.GetParameters().Length != 0)
                    {
                        continue;
                    }
                    var types = (IEnumerable<ValidatorType>)method.Invoke(regulator, null);
                    config.AppendLine(flow.Flow + "=" + string.Join(",", types));
                }
                return config.ToString();
            }
        }
    }
}
