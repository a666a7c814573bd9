using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Checks the account the devices join their domain with (kept scrambled, as the console sends
    /// it) against its domain's controllers, and a domain and OU against the directory. Problems
    /// block the operation.
    /// </summary>
    public class CredentialsValidation : ICredentialsValidation
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CredentialsValidation));

        private readonly Func<IScrambler> scrambler;
        private readonly IDirectoryEntryFacade directory;
        private readonly Func<string, string, string, bool> validateAccount;

        public CredentialsValidation(Func<IScrambler> scrambler, IDirectoryEntryFacade directory)
            : this(scrambler, directory, ValidateDomainAccount)
        {
        }

        /// <summary>
        /// The scrambler is asked for only when there are credentials to read.
        /// </summary>
        public CredentialsValidation(Func<IScrambler> scrambler, IDirectoryEntryFacade directory, Func<string, string, string, bool> validateAccount)
        {
            this.scrambler = scrambler;
            this.directory = directory;
            this.validateAccount = validateAccount;
        }

        private static bool ValidateDomainAccount(string domain, string user, string password)
        {
            using (var context = new PrincipalContext(ContextType.Domain, domain))
            {
                return context.ValidateCredentials(user, password);
            }
        }

        /// <summary>
        /// The user is DOMAIN\name or name@domain. With allowEmpty, giving neither user nor
        /// password passes: no account is configured.
        /// </summary>
        public IList<ValidationProblem> ValidateCredentials(string user, string password, bool allowEmpty)
        {
            var problems = new List<ValidationProblem>();
            if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(password))
            {
                if (!allowEmpty)
                {
                    problems.Add(Problem(ValidationProblemCode.CredentialsCheck, "CredentialsCheckDescription", "IncorrectUserNameOfPassword"));
                }
                return problems;
            }
            if (string.IsNullOrEmpty(password))
            {
                problems.Add(Problem(ValidationProblemCode.NoPassword, "CredentialsCheckDescription", "PleaseProvideJoinAccountPassword"));
                return problems;
            }
            string account = string.IsNullOrEmpty(user) ? string.Empty : scrambler().Descramble(user);
            string domain;
            string name;
            if (!SplitAccount(account, out domain, out name))
            {
                problems.Add(Problem(ValidationProblemCode.CredentialsCheck, "CredentialsCheckDescription", "IncorrectUserNameOfPassword"));
                return problems;
            }
            try
            {
                if (!validateAccount(domain, name, scrambler().Descramble(password)))
                {
                    problems.Add(Problem(ValidationProblemCode.CredentialsCheck, "CredentialsCheckDescription", "IncorrectUserNameOfPassword"));
                }
            }
            catch (Exception ex)
            {
                logger.Info("Failed to reach domain " + domain + " to check the join account", ex);
                problems.Add(Problem(ValidationProblemCode.CredentialsCheck, "CredentialsCheckDescription", "UnableToContactDomainCredentials"));
            }
            return problems;
        }

        private static bool SplitAccount(string account, out string domain, out string name)
        {
            domain = null;
            name = null;
            int slash = account.IndexOf('\\');
            int at = account.LastIndexOf('@');
            if (slash > 0 && slash < account.Length - 1)
            {
                domain = account.Substring(0, slash);
                name = account.Substring(slash + 1);
            }
            else if (at > 0 && at < account.Length - 1)
            {
                domain = account.Substring(at + 1);
                name = account.Substring(0, at);
            }
            return domain != null;
        }

        /// <summary>
        /// The domain must answer; an OU, given as a distinguished name, must lie in that domain
        /// (end with its DC parts) and exist there.
        /// </summary>
        public IList<ValidationProblem> ValidateDomainAndOu(string domain, string sOU)
        {
            var problems = new List<ValidationProblem>();
            if (string.IsNullOrEmpty(domain))
            {
                problems.Add(Problem(ValidationProblemCode.DomainCheck, "DomainCheckDescription", "ComputerIsNotInDomain"));
                return problems;
            }
            if (!Exists("LDAP://" + domain))
            {
                problems.Add(Problem(ValidationProblemCode.DomainCheck, "DomainCheckDescription", "UnableToContactDomainOU"));
                return problems;
            }
            if (string.IsNullOrEmpty(sOU))
            {
                return problems;
            }
            string domainComponents = string.Join(",", domain.Split('.').Select(p => "DC=" + p).ToArray());
            string ou = string.Join(",", sOU.Split(',').Select(p => p.Trim()).ToArray());
            if (!ou.EndsWith(domainComponents, StringComparison.OrdinalIgnoreCase))
            {
                problems.Add(Problem(ValidationProblemCode.DomainOUCheck, "DomainOUCheckDescription", "OuIsNotMemberOfDomain"));
                return problems;
            }
            if (!Exists("LDAP://" + domain + "/" + ou))
            {
                problems.Add(Problem(ValidationProblemCode.DomainOUCheck, "DomainOUCheckDescription", "DomainOUAccessError"));
            }
            return problems;
        }

        private bool Exists(string path)
        {
            try
            {
                return directory.IsExists(path);
            }
            catch (Exception ex)
            {
                logger.Info("Failed to read " + path, ex);
                return false;
            }
        }

        private static ValidationProblem Problem(ValidationProblemCode code, string titleKey, string errorKey)
        {
            return new ValidationProblem { Code = code, Blocking = true, TitleKey = titleKey, ErrorKey = errorKey };
        }
    }
}
