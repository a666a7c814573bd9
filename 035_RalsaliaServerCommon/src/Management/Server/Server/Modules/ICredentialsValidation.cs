/*
 * Contract that returns validation problems for a user and password, with allowEmpty passed as a
 * flag, and for a domain with sOU.
 */
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface ICredentialsValidation
    {
        IList<ValidationProblem> ValidateCredentials(string user, string password, bool allowEmpty);
        IList<ValidationProblem> ValidateDomainAndOu(string domain, string sOU);
    }
}
