using System;

namespace Ralsalia.Common.Log
{
    /// <summary>
    /// Values that the log4net configuration reads as ${NAME}. log4net expands such names from
    /// the process environment when it reads its configuration, so a macro is an environment
    /// variable of this process, named after the application and the macro, and must be set before
    /// XmlConfigurator.Configure runs.
    /// </summary>
    public static class Macros
    {
        public const string ApplicationName = "Ralsalia";

        public static void SetMacro(string application, string name, string value)
        {
            Environment.SetEnvironmentVariable(application + name, value);
        }
    }
}
