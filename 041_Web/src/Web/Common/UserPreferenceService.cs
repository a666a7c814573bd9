/*
 * Reads and writes per-user preference values through a proxy from IWebEnv, but only for keys on
 * an allow-list. That list is built once, on first use, from the RememberLastValues web config
 * setting. Unsupported keys and access-denied reads fall back to the caller's default as a string,
 * and writes to unsupported keys are dropped.
 */
using Web.Common.WebEnv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Security;

namespace Web.Common
{
    public class UserPreferenceService : IUserPreferenceService
    {
        IWebEnv webEnv;
        /// <summary>
        /// Null until the first IsPreferenceKeySupported call fills it, and it is never rebuilt
        /// afterwards.
        /// </summary>
        IList<string> supportedKeys = null;        

        public UserPreferenceService(IWebEnv webEnv)
        {
            this.webEnv = webEnv;
        }

        public string GetUserPreferenceParam<T>(string paramName, T defaultValue)
        {
            if (!IsPreferenceKeySupported(paramName))
            {
                return defaultValue.ToString();
            }

            try
            {
                T value = webEnv.CreateProxy().GetUserPreferenceParam<T>(paramName, defaultValue);

                return value.ToString();
            }
            catch (SecurityAccessDeniedException)
            {
                return defaultValue.ToString();
            }
            
        }

        public void SetUserPreferenceParam(string paramName, string value)
        {
            if (!IsPreferenceKeySupported(paramName))
            {
                return;
            }
            webEnv.CreateProxy().SetUserPreferenceParam(paramName, value);            
        }

        public bool IsPreferenceKeySupported(string paramName)
        {
            // The lock stops two first calls from building the list at the same time.
            lock (this) 
            {
                if (supportedKeys == null)
                {
                    supportedKeys = new List<string>();
                    string settingToRemember = webEnv.WebConfigSettingsService.GetSetting<string>("RememberLastValues");
                    if (!string.IsNullOrEmpty(settingToRemember)) 
                    {
                        // For "Foo;selfprovision" only the second entry matches, ignoring case, so
                        // the list holds one key. An empty or missing setting leaves the list
                        // empty, which makes every key unsupported.
                        string [] rememberSettings = settingToRemember.Split(new char[]{';'});
                        foreach (string setting in rememberSettings) 
                        {
                            if (setting.Equals("SelfProvision", StringComparison.CurrentCultureIgnoreCase)) 
                            {
                                supportedKeys.Add("last_ssp_layergoup");
                            }
                        }
                    }
                }
            }
            return supportedKeys.Contains(paramName);
        }


    }
}
