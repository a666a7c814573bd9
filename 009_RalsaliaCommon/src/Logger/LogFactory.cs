using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;

namespace Ralsalia.Common.Logger
{
    /// <summary>
    /// Hands out the loggers of every program: ILogger over a log4net logger of the same name.
    /// </summary>
    public static class LogFactory
    {
        /// <summary>
        /// Configures log4net from &lt;exe&gt;.log4net.config beside the program (see
        /// LogAdapter.Log4NetConfigFilePostfix), watching it for changes; without that file, from
        /// the log4net section of the program's own .config.
        /// </summary>
        public static void Init()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            string configFile = entry == null ? null : entry.Location + LogAdapter.Log4NetConfigFilePostfix;
            if (configFile != null && File.Exists(configFile))
            {
                XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
            }
            else
            {
                XmlConfigurator.Configure();
            }
        }

        public static ILogger GetLogger(Type type)
        {
            return new LogImpl(LogManager.GetLogger(type));
        }

        public static ILogger GetLogger(string name)
        {
            return new LogImpl(LogManager.GetLogger(Assembly.GetCallingAssembly(), name));
        }

        public static ILogger GetStatLogger()
        {
            return GetLogger("StatLogger");
        }

        public static ILogger GetNetStatLogger()
        {
            return GetLogger("NetStatLogger");
        }

        public static ILogger GetActivityLogger()
        {
            return GetLogger("ActivityLogger");
        }

        public static ILogger GetStreamingLogger()
        {
            return GetLogger("StreamingLogger");
        }

        public static ILogger GetExcutionQueueDebugLogger()
        {
            return GetLogger("ExecutionQueueDebugLogger");
        }
    }
}
