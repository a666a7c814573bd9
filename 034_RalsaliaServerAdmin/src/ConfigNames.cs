namespace Ralsalia.Common.Log
{
    /// <summary>
    /// Names of the macros that the configuration files read.
    /// </summary>
    public static class ConfigNames
    {
        /// <summary>
        /// The folder of the program's configuration and logs, such as "Server"; the log4net
        /// configuration reads it as ${RalsaliaConfigDir}.
        /// </summary>
        public const string ConstEnvConfigDir = "ConfigDir";
    }
}
