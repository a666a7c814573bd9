namespace Web.Management.App_Start
{
    /// <summary>
    /// AuthConfig class that was generated when creating project
    /// </summary>
    public static class AuthConfig
    {
        /// <summary>
        /// AuthConfig class that was generated when creating project
        /// </summary>
        public static void RegisterAuth()
        {
        }
    }
}
