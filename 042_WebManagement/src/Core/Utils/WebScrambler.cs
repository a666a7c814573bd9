/*
 * Prepares a DomainInfo's credentials before they are passed on. Domain members get their user and
 * password run through Scrambler, while non-members receive default credentials read from config.
 * EMPTY marks a config key with no value, so defaults are applied only when they are configured.
 */
using System.Web;
using Web.Common.WebEnv;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Core.Utils
{
    public static class WebScrambler
    {
        /// <summary>
        /// Shown in place of a real password; when it comes back unchanged, it is swapped for the
        /// configured default.
        /// </summary>
        public static readonly string MOCK_PASSWORD = "******";
        private static readonly string EMPTY = "==EMTPY==";

        public static void ScrambleCredentails(DomainInfo domainInfo, IWebEnv webEnvObj)
        {
            if (domainInfo == null)
            {
                return;
            }

            // A fresh proxy is created for each of the two reads.
            var defaultUser = webEnvObj.CreateProxy().GetConfigParam<string>("jdau", EMPTY);
            var defaultPassword = webEnvObj.CreateProxy().GetConfigParam<string>("jdap", EMPTY);

            if (domainInfo.DomainMember)
            {
                var scrambler = new Scrambler();

                // User
                if (!string.IsNullOrEmpty(domainInfo.User))
                {
                    domainInfo.User = scrambler.Scramble(domainInfo.User);
                }

                // Password
                if (!string.IsNullOrEmpty(domainInfo.Password))
                {
                    // The masked placeholder is replaced by the configured default password as is,
                    // not scrambled; if no default is configured, the placeholder itself is
                    // scrambled.
                    if (MOCK_PASSWORD.Equals(domainInfo.Password) && !EMPTY.Equals(defaultPassword))
                    {
                        domainInfo.Password = defaultPassword;
                    }
                    else
                    {
                        domainInfo.Password = scrambler.Scramble(domainInfo.Password);
                    }
                }
            }
            else
            {
                SetDefaults(domainInfo, defaultUser, defaultPassword);
            }
        }

        private static void SetDefaults(DomainInfo domainInfo, string defaultUser, string defaultPassword)
        {
            if (!EMPTY.Equals(defaultUser))
            {
                domainInfo.User = defaultUser;
            }

            if (!EMPTY.Equals(defaultPassword))
            {
                domainInfo.Password = defaultPassword;
            }
        }
    }
}
