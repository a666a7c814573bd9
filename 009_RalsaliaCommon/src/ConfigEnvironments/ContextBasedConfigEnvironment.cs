/*
 * Implements IConfigEnvironment as a two-level lookup. An optional provider set through
 * SetProvider is asked first, and the static ConfigEnvironment answers whenever the provider is
 * absent or lacks the key. Each typed getter parses the provider's string with culture-independent
 * number formatting. A parse failure is logged through ReportParsingError, and the lookup then
 * falls through to ConfigEnvironment with the same key and default. GetConfigString instead lets
 * provider exceptions propagate, tagged with the key and default.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    using System;
    using System.Globalization;

    using Ralsalia.Common.Logger;

    /**
     * A configuration environment that allows retrieving values from an additional provider that has higher priority 
     * than the standard configuration environment for configuration retrieval.
     */
    public class ContextBasedConfigEnvironment : IConfigEnvironment
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ContextBasedConfigEnvironment));

        /// <summary>
        /// Null until SetProvider is called; while null, only ConfigEnvironment is consulted.
        /// </summary>
        private IConfigEnvironmentProvider provider;

        public void SetProvider(IConfigEnvironmentProvider newProvider)
        {
            provider = newProvider;
        }

        private bool HasContextConfigString(string key)
        {
            return provider != null && provider.HasConfigString(key);
        }

        /// <summary>
        /// Unlike HasContextConfigString, this does not check for a null provider, so one must have
        /// been set first.
        /// </summary>
        public string GetContextConfigString(string key)
        {
            return provider.GetConfigString(key);
        }

        public bool HasConfigString(string key)
        {
            // True if either level has the key.
            return HasContextConfigString(key) || ConfigEnvironment.HasConfigString(key);
        }

        public string GetConfigString(string key, string defaultValue)
        {
            try
            {
                if (HasContextConfigString(key))
                {
                    return GetContextConfigString(key);
                }
            }
            catch (Exception exception)
            {
                // The key and default go into the exception's Data, and the bare throw rethrows it
                // with its original stack trace.
                exception.Data["key"] = key;
                exception.Data["defaultValue"] = defaultValue;

                throw;
            }

            return ConfigEnvironment.GetConfigString(key, defaultValue);
        }

        public long GetConfigNumericLong(string key, long defaultValue)
        {
            // Declared outside the try so the catch can report the raw string that failed to
            // parse.
            string value = string.Empty;
            try
            {
                if (HasContextConfigString(key))
                {
                    value = GetContextConfigString(key);
                    // With a fresh NumberFormatInfo and default integer styles, " -12 " parses to
                    // -12, while "12.5" or "1,000" throw and lead to the fallback below.
                    return long.Parse(value, new NumberFormatInfo());
                }
            }
            catch (Exception e)
            {
                ReportParsingError(key, value, defaultValue, e);
            }

            // Reached both when the provider lacks the key and after a logged parse failure.
            return ConfigEnvironment.GetConfigNumericLong(key, defaultValue);
        }

        public int GetConfigNumericInt(string key, int defaultValue)
        {
            string value = string.Empty;
            try
            {
                if (HasContextConfigString(key))
                {
                    value = GetContextConfigString(key);
                    return int.Parse(value, new NumberFormatInfo());
                }
            }
            catch (Exception e)
            {
                ReportParsingError(key, value, defaultValue, e);
            }

            return ConfigEnvironment.GetConfigNumericInt(key, defaultValue);
        }

        public uint GetConfigNumericUint(string key, uint defaultValue)
        {
            string value = string.Empty;
            try
            {
                if (HasContextConfigString(key))
                {
                    value = GetContextConfigString(key);
                    // A negative value such as "-1" makes uint.Parse throw OverflowException,
                    // which is logged before falling back.
                    return uint.Parse(value, new NumberFormatInfo());
                }
            }
            catch (Exception e)
            {
                ReportParsingError(key, value, defaultValue, e);
            }

            return ConfigEnvironment.GetConfigNumericUint(key, defaultValue);
        }

        public bool GetConfigBool(string key, bool defaultValue)
        {
            string value = string.Empty;
            try
            {
                if (HasContextConfigString(key))
                {
                    value = GetContextConfigString(key);
                    return bool.Parse(value);
                }
            }
            catch (Exception e)
            {
                ReportParsingError(key, value, defaultValue, e);
            }

            return ConfigEnvironment.GetConfigBool(key, defaultValue);
        }

        public double GetConfigNumericDouble(string key, double defaultValue)
        {
            string value = string.Empty;
            try
            {
                if (HasContextConfigString(key))
                {
                    value = GetContextConfigString(key);
                    // NumberStyles.Float allows a sign, a decimal point and an exponent but no
                    // thousands separator, so "1.5e3" gives 1500.
                    return double.Parse(value, NumberStyles.Float, new NumberFormatInfo());
                }
            }
            catch (Exception e)
            {
                ReportParsingError(key, value, defaultValue, e);
            }

            return ConfigEnvironment.GetConfigNumericDouble(key, defaultValue);
        }

        /// <summary>
        /// Logs at error level with the exception attached and does not rethrow, which lets the
        /// caller continue to the fallback.
        /// </summary>
        private static void ReportParsingError<T>(string key, string value, T defaultValue, Exception e)
        {
            string message = string.Format("Error parsing configuration entry - key: {0}, value: {1}, default: {2}", key,
                                           value, defaultValue);
            logger.Error(message, e);
        }
    }
}
