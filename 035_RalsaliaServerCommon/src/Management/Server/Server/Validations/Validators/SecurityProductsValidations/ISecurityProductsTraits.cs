/*
 * Describes one security-product check: the reflected property to inspect, plus the problem code
 * and title to report.
 */
using System.Reflection;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.SecurityProductsValidations
{
    public interface ISecurityProductsTraits
    {
        PropertyInfo SecurityProductField { get; }
        ValidationProblemCode ProblemCode { get; }
        string ProblemTitle { get; }
    }
}
