/*
 * Central static access point for configuration values; every lookup goes to one swappable
 * provider shared by the whole process. Callers read raw strings, section lists or typed values.
 * The typed getters that take a default first call HasConfigString, then fetch the string and
 * parse it with invariant-style formatting. A missing key gives the default, and a parse or
 * provider failure is logged by ReportParsingError and also gives the default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Stat;

namespace Ralsalia.Common.ConfigEnvironments
{
    public static class ConfigEnvironment
    {
        private static readonly ILogger logger;

        /// <summary>
        /// Each static getter reads this field at call time, so a SetProvider swap affects all
        /// later lookups everywhere.
        /// </summary>
        private static IConfigEnvironmentProvider provider;

        static ConfigEnvironment()
        {
            logger = LogFactory.GetLogger(typeof (ConfigEnvironment));
            // Until SetProvider is called, lookups go to this empty provider rather than failing
            // on a null field.
            provider = new EmptyConfigEnvironmentProvider();
        }

        /// <summary>
        /// Passing null leaves the field null, so every later lookup throws NullReferenceException.
        /// </summary>
        public static void SetProvider(IConfigEnvironmentProvider newProvider)
        {
            provider = newProvider;
        }

        public static string GetConfigString(string key)
        {
            return provider.GetConfigString(key);
        }

        public static bool HasConfigString(string key)
        {
            return provider.HasConfigString(key);
        }

        public static IList<string> GetConfigSectionValues(string key)
        {
            return provider.GetConfigSectionValues(key);
        }

        /// <summary>
        /// Unlike the typed getters, this one does not log and swallow failures. It adds the key
        /// and default to the exception's Data so a handler can see which entry failed, then the
        /// bare throw rethrows it with its stack intact.
        /// </summary>
        public static string GetConfigString(string key, string defaultValue)
        {
            try
            {
                if (HasConfigString(key))
                {
                    return GetConfigString(key);
                }
            }
            catch (Exception e)
            {
                e.Data["key"] = key;
                e.Data["defaultValue"] = defaultValue;
                throw;
            }

            return defaultValue;
        }

        /// <summary>
        /// A number that must be configured: like GetConfigString(key), a missing or bad value
        /// throws.
        /// </summary>
        public static long GetConfigNumericLong(string key)
        {
            return long.Parse(GetConfigString(key), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: a stored "42" returns 42; "abc" raises FormatException, which is logged, and
        /// the default is returned; an absent key returns the default without logging.
        /// </summary>
        public static long GetConfigNumericLong(string key, long defaultValue)
        {
            // Starts empty, so if HasConfigString or GetConfigString throws before assignment, the
            // error report shows an empty value.
            string value = string.Empty;

            try
            {
                if (HasConfigString(key))
                {
                    value = GetConfigString(key);
                    return Int64.Parse(value, new NumberFormatInfo());
                }
            }
            catch (Exception e)
            {
                ReportParsingError(key, value, defaultValue, e);
            }

            return defaultValue;
        }

        public static int GetConfigNumericInt(string key, int defaultValue)
        {
            string value = string.Empty;

            try
            {
                if (HasConfigString(key))
                {
                    value = GetConfigString(key);
                    // A value past Int32 range, such as "3000000000", raises OverflowException and
                    // falls back to the default after logging.
                    return Int32.Parse(value, new NumberFormatInfo());
                }
            }
            catch (Exception e)
            {
                ReportParsingError(key, value, defaultValue, e);
            }

            return defaultValue;
        }

        public static uint GetConfigNumericUint(string key, uint defaultValue)
        {
            string value = string.Empty;

            try
            {
                if (HasConfigString(key))
                {
                    value = GetConfigString(key);
                    return UInt32.Parse(value, new NumberFormatInfo());
                }
            }
            catch (Exception e)
            {
                ReportParsingError(key, value, defaultValue, e);
            }

            return defaultValue;
        }

        public static bool GetConfigBool(string key, bool defaultValue)
        {
            string value = string.Empty;

            try
            {
                if (HasConfigString(key))
                {
                    value = GetConfigString(key);
                    // Accepts "true" or "false" in any letter case; "1" or "yes" is rejected and
                    // falls back to the default.
                    return Boolean.Parse(value);
                }
            }
            catch (Exception e)
            {
                ReportParsingError(key, value, defaultValue, e);
            }

            return defaultValue;
        }

        public static double GetConfigNumericDouble(string key, double defaultValue)
        {
            string value = string.Empty;

            try
            {
                if (HasConfigString(key))
                {
                    value = GetConfigString(key);
                    // Because the parse is invariant-style, "1.5" parses on every machine. "1,5"
                    // is rejected, since group separators are not allowed.
                    return Double.Parse(value, NumberStyles.Float, new NumberFormatInfo());
                }
            }
            catch (Exception e)
            {
                ReportParsingError(key, value, defaultValue, e);
            }

            return defaultValue;
        }

        /// <summary>
        /// Shared by all typed getters: builds one message naming the key, raw value and default,
        /// and logs it at error level together with the exception.
        /// </summary>
        private static void ReportParsingError<T>(string key, string value, T defaultValue, Exception e)
        {
            var errorString =
                $"Error parsing configuration entry - key: {key}, value: {value}, default: {defaultValue}";
            logger.Error(errorString, e);
        }
    }
}
