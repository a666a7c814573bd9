/*
 * Answers configuration lookups by trying a policy fetched from the service first and then the
 * local application settings. It also keeps that policy current when callers report a new policy
 * identifier. UpdatePolicyIfNeeded records the requested identifier and, for a real change, starts
 * a thread that fetches the policy under the shared lock. One lock guards the policy, both
 * identifiers and every policy lookup, so lookups wait while a fetch is in progress. The typed
 * getters all parse the string that GetConfigString returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Notification
{
    public class Configuration : Desktop.Common.IConfiguration, IPolicyContainer
    {
        /// <summary>
        /// Lookup sources in priority order: a non-null policy value hides the settings value for
        /// the same key. The field is static and every constructor replaces it, so the last
        /// Configuration built serves all instances.
        /// </summary>
        public static Func<string, string>[] getMethods;
        private readonly object policyUpdateLock = new object();
        private volatile PolicyIdentifier currentPolicyId = null;
        /// <summary>
        /// Latest identifier passed to UpdatePolicyIfNeeded; fetch threads compare against it to
        /// drop requests that a later call has replaced. It is only read and written under
        /// policyUpdateLock.
        /// </summary>
        private PolicyIdentifier requestedPolicyId = null;
        /// <summary>
        /// Volatile, so the Policy getter, which takes no lock, sees the latest completed fetch.
        /// </summary>
        private volatile DesktopPolicy policy = null;

        public Configuration()
        {
            getMethods = new Func<string, string>[]{GetConfigStringFromPolicy, Properties.Settings.Default.getString};
        }

        public PolicyIdentifier PolicyId
        {
            get
            {
                return currentPolicyId;
            }
        }

        public DesktopPolicy Policy
        {
            get
            {
                return policy;
            }
        }

        /// <summary>
        /// Example: if calls with A and then B arrive before the A thread gets the lock,
        /// requestedPolicyId is already B, so the A thread returns and only B is fetched. A null
        /// identifier or ID -1 clears the policy at once, so lookups fall back to the settings.
        /// </summary>
        public void UpdatePolicyIfNeeded(PolicyIdentifier policyId)
        {
            object policyUpdateLock;
            System.Threading.Monitor.Enter(policyUpdateLock = this.policyUpdateLock);

            try
            {
                this.requestedPolicyId = policyId;

                if (PolicyIdIsNull(policyId))
                {
                    ClearPolicyAndId();
                    return;
                }

                if(PolicyIdUnchanged(policyId)) {
                    return;
                }

                // UpdatePolicyThreadMain takes this same lock, so the started thread checks its
                // state only after this method has released the lock.
                Desktop.T.Self.CreateThread(() => UpdatePolicyThreadMain(policyId)).Start();

            }
            finally {
                System.Threading.Monitor.Exit(policyUpdateLock);
            }
        }

        void ClearPolicyAndId()
        {
            this.policy = null;
            this.currentPolicyId = null;
        }

        bool PolicyIdIsNull(PolicyIdentifier policyId)
        {
            return policyId == null || policyId.ID == -1;
        }

        void UpdatePolicyThreadMain(PolicyIdentifier newPolicyId)
        {
            object policyUpdateLock;
            System.Threading.Monitor.Enter(policyUpdateLock = this.policyUpdateLock);

            try
            {
                if(PolicyIdUnchanged(newPolicyId)) {
                    // The previous policy update (executed by lock) has updated it.
                    return;
                }

                if (!newPolicyId.Equals(this.requestedPolicyId)) {
                    // A later request has replaced this one.
                    return;
                }


                DesktopPolicy newPolicy = TryGetPolicyFromService();

                // A null result keeps the old policy and identifier, so a later call with the same
                // identifier still counts as changed and retries the fetch.
                if (FailedRequestingPolicyFromService(newPolicy))
                {
                    return;
                }

                // Both policy and currentPolicyId should be visible only after we fetched the policy from the service.
                this.policy = newPolicy;
                this.currentPolicyId = newPolicyId;
            }

            finally
            {
                System.Threading.Monitor.Exit(policyUpdateLock);
            }

        }

        static bool FailedRequestingPolicyFromService(DesktopPolicy newPolicy)
        {
            return newPolicy == null;
        }

        /// <summary>
        /// A null identifier counts as unchanged.
        /// </summary>
        bool PolicyIdUnchanged(PolicyIdentifier policyId)
        {
            if (policyId == null)
            {
                return true;
            }

            return policyId.Equals(this.currentPolicyId);
        }

        /// <summary>
        /// Returns the first non-null value across getMethods, or null when no source has the key.
        /// </summary>
        public string GetConfigString(string key)
        {
            foreach(Func<string, string> method in getMethods) {
                string value = method(key);

                if(value != null) {
                    return value;
                }
            }

            return null;
        }

        public int GetConfigInt(string key)
        {
            // A missing key hands Parse a null string, which throws ArgumentNullException; parsing
            // uses the current culture.
            return Int32.Parse(GetConfigString(key));
        }

        public bool GetConfigBool(string key)
        {
            return Boolean.Parse(GetConfigString(key));
        }

        public double GetConfigDouble(string key)
        {
            // The invariant culture makes "1.5" parse as 1.5 whatever the machine locale is.
            return Double.Parse(GetConfigString(key), CultureInfo.InvariantCulture);
        }

        public long GetConfigLong(string key)
        {
            return Int64.Parse(GetConfigString(key));
        }

        public string[] GetConfigMultiString(string key)
        {
            string value_string = GetConfigString(key);

            // Example: "a;;b;" yields ["a", "b"]. A missing key leaves value_string null, so Split
            // throws NullReferenceException.
            return value_string.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Runs under the lock so the policy cannot be swapped mid-read; while a fetch holds the
        /// lock, this call waits for it.
        /// </summary>
        private string GetConfigStringFromPolicy(string key)
        {
            object policyUpdateLock;
            System.Threading.Monitor.Enter(policyUpdateLock = this.policyUpdateLock);

            try
            {
                if (IsPolicyConfigurationGood())
                {
                    ConfigurationType[] policy_configs = this.Policy.Configuration.Config;
                    return FindConfigValue(policy_configs, key);
                }

            }
            finally
            {

                System.Threading.Monitor.Exit(policyUpdateLock);
            }

            return null;
        }

        bool IsPolicyConfigurationGood()
        {
            return Policy != null && Policy.Configuration != null && Policy.Configuration.Config != null;
        }

        DesktopPolicy TryGetPolicyFromService()
        {
            return Desktop.T.Self.GetTellerLogic().RequestPolicy();
        }


        string FindConfigValue(IEnumerable<ConfigurationType> configurations, string key)
        {
            foreach (ConfigurationType config in configurations)
            {
                // Names match ordinally and case-insensitively, and the first match wins, so
                // "Timeout" finds "TIMEOUT". A matching entry whose value is null makes
                // GetConfigString fall through to the settings.
                if (String.Compare(config.Name, key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return config.Value;
                }
            }

            return null;
        }
    }
}
