using System;

namespace Ralsalia.Common.ConfigEnvironments
{
    /// <summary>
    /// Parent class for all other configEnvironment attributes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public abstract class ConfigParamAttribute : Attribute
    {}

    /// <summary>
    /// Mark field that can be merged on import,
    /// list values will be merged, other values will be overwrite even of null.
    /// </summary>
    public class OverwriteOnImport : ConfigParamAttribute
    {}

    /// <summary>
    /// Mark field that will not be merged on import,
    /// in order to prevent overwriting loacl value with null value from import.
    /// </summary>
    public class SkipOnImport : ConfigParamAttribute
    {}

    /// <summary>
    /// Mark field that can be overwrite on import,
    /// list values will be merged, other values will be overwrite only if it not null
    /// in order, to prevent overwriting local value with null value form import
    /// </summary>
    public class MergeOnImport : ConfigParamAttribute
    {}

    /// <summary>
    /// Mark field that can be changed without restarting the service.
    /// </summary>
    public class NoRestartNeeded : ConfigParamAttribute
    {}
}
