/*
 * Gives a security-product comparison what it needs for the firewall product: the SecurityProducts
 * property to read by reflection, the problem code to report and the localized mismatch title.
 */
using System.Reflection;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.SecurityProductsValidations
{
    public class FirewallTraits : ISecurityProductsTraits
    {
        /// <summary>
        /// This is resolved once for the type and is null if SecurityProducts has no public
        /// property with exactly this name, so the string has to match that property.
        /// </summary>
        static readonly PropertyInfo securityProductField = typeof(SecurityProducts).GetProperty("FirewallProduct");

        public PropertyInfo SecurityProductField
        {
            get { return securityProductField; }
        }

        public ValidationProblemCode ProblemCode
        {
            get { return ValidationProblemCode.ServerAndClientDiffersInFirewall; }
        }

        public string ProblemTitle
        {
            get { return Ralsalia.Common.ManagementStrings.FirewallProductMismatch(); }
        }
    }
}
