/*
 * Contract for checking antivirus, antispyware and firewall products for a container or CVD, given
 * old and new base and app images. Alongside two Validate overloads that return lists, it has
 * per-product methods that each return a single ValidationProblem.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface ISecurityProductValidation
    {
        IList<ValidationProblem> Validate(Container container, BaseImage oldBase, BaseImage oldApp, BaseImage newBase, BaseImage newApp);

        IList<ValidationProblem> Validate(Pvd cvd, BaseImage oldBase, BaseImage oldApp, BaseImage newBase, BaseImage newApp);

        /// <summary>
        /// The per-product methods exist for both Container and Pvd. They keep the same image
        /// parameter order as Validate: old base, old app, new base, new app.
        /// </summary>
        ValidationProblem ValidateAntiVirusProduct(Container container, BaseImage oldBase, BaseImage oldApp, BaseImage newBase,
                                                   BaseImage newApp);

        ValidationProblem ValidateAntiSpywareProduct(Container container, BaseImage oldBase, BaseImage oldApp, BaseImage newBase,
                                                     BaseImage newApp);

        ValidationProblem ValidateFirewallProduct(Container container, BaseImage oldBase, BaseImage oldApp, BaseImage newBase,
                                                  BaseImage newApp);

        ValidationProblem ValidateAntiVirusProduct(Pvd cvd, BaseImage oldBase, BaseImage oldApp, BaseImage newBase, BaseImage newApp);
        ValidationProblem ValidateAntiSpywareProduct(Pvd cvd, BaseImage oldBase, BaseImage oldApp, BaseImage newBase, BaseImage newApp);
        ValidationProblem ValidateFirewallProduct(Pvd cvd, BaseImage oldBase, BaseImage oldApp, BaseImage newBase, BaseImage newApp);
    }
}
