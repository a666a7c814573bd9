/*
 * Contract that checks the EFS certificates in a certificate bundle against a CVD and returns the
 * problems found.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface ICvdObjectsValidation
    {
        IList<ValidationProblem> ValidateEfsCertificates(CertificateBundle certificateBundle, Pvd cvd);
    }
}
