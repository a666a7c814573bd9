namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Common constants to all components.
    /// </summary>
    public class CommonConsts
    {
        /// <summary>
        /// The temp user name constant.
        /// </summary>
        public const string TempUserName = "Mirage Migration";

        /// <summary>
        /// The process name constant.
        /// </summary>
        public const string LsassFriendlyName = "lsass";
    }
}
