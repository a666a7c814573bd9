/*
 * Reads settings for the web layer from the web config's app settings, the forms authentication
 * timeout, and configuration parameters fetched through a management proxy. GetSetting turns the
 * raw text into the requested type with TConverter and returns the type's default when the text is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using Ralsalia.Common;

using Web.Common.Proxy;
using Web.Common.WebEnv;

namespace Web.Common
{
    public class WebConfigSettingsService : IWebConfigSettingsService
    {
        IWebEnv webEnv;
        IFormsAuthentication formsAuth = new FormsAuthenticationWrapper();

        public WebConfigSettingsService(IWebEnv webEnv) 
        {
            this.webEnv = webEnv;
        }


        public IDictionary<string, string> GetAllSettings()
        {
            Dictionary<string, string> keyValue = new Dictionary<string, string>();           

            NameValueCollection nvc = ConfigurationManager.AppSettings;

            foreach (string key in nvc.AllKeys) 
            {
                keyValue.Add(key, nvc[key]);
            }
           
            return keyValue;
        }


        public string GetManagementConfigParam<T>(string paramName, T defaultValue) 
        {
            try
            {
                T value = webEnv.CreateProxy().GetConfigParam<T>(paramName, defaultValue);

                // Only for this parameter name, and only when the proxy returns something other
                // than the default, the value is descrambled and each backslash is doubled, so a\b
                // becomes a\\b.
                if (paramName.Equals("jdau") &&
                    !value.Equals(defaultValue)) 
                {
                    Scrambler scrambler = new Scrambler();
                    return scrambler.Descramble(value.ToString()).Replace(@"\","\\\\");
                }
                
                return value.ToString();

            }
            catch (System.ServiceModel.Security.SecurityAccessDeniedException) 
            {
               // Access denied returns the default as text, just as if nothing were stored.
               return defaultValue.ToString();
            }
        }

        public T GetSetting<T>(string key, SettingType type = SettingType.WebConfig)
        {
            T result = default(T);
            string settingString = "";

            switch (type)
            {
                case SettingType.WebConfig:
                    settingString = ConfigurationManager.AppSettings[key];
                    break;
                case SettingType.FormAuthAttr:
                    switch (key)
                    {
                        // This is the only key known for FormAuthAttr, and it gives the timeout in
                        // milliseconds as text. Any other key leaves the string empty.
                        case "TimeOutConfig":
                            settingString = formsAuth.TimeOutConfig.TotalMilliseconds.ToString();
                            break;
                        default:
                            break;
                    }
                    break;

                default:
                    throw new ArgumentException("Setting type" + type.ToString() + "is unknown");

            }

            //Convert the settingString to string returns
            if (!string.IsNullOrEmpty(settingString))
            {
                // Reached only for non-empty text; a missing app setting or an unknown key skips
                // it and returns default(T), such as 0 for int.
                result = TConverter.ChangeType<T>(settingString);
            }

            return result;
        }

        public bool IsServerSupportNetCreateProvisionPackage()
        {
            // Uses the shared RealWebEnv instance, not the webEnv passed in. The proxy is disposed
            // after the call when it implements IDisposable.
            IWebRvmPublicProxy serviceProxy = RealWebEnv.Instance.CreateWebRvmPublicProxy();
            bool result;
            using (serviceProxy as IDisposable)
            {
                result = serviceProxy.IsServerSupportNetCreateProvisionPackage();
            }

            return result;
        }
    }

    public static class TConverter
    {
        public static T ChangeType<T>(object value)
        {
            return (T)ChangeType(typeof(T), value);
        }

        /// <summary>
        /// Uses the type's TypeDescriptor converter, so "30" becomes int 30; text the converter
        /// cannot parse makes ConvertFrom throw.
        /// </summary>
        public static object ChangeType(Type t, object value)
        {
            System.ComponentModel.TypeConverter tc = System.ComponentModel.TypeDescriptor.GetConverter(t);
            return tc.ConvertFrom(value);
        }
    }

}
