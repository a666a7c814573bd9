namespace Ralsalia.Server.Admin
{
    using System.Linq;
    using log4net;
    using log4net.Appender;
    using log4net.Repository.Hierarchy;

    public partial class AdminCliShell
    {
        /// <summary>
        /// Takes the console appenders off every logger: CliConsole writes its messages to the
        /// console itself and also logs them, so a console appender would show each one twice.
        /// The file appenders stay.
        /// </summary>
        private static void DisableConsoleAppenders()
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            var loggers = new[] { hierarchy.Root }.Concat(hierarchy.GetCurrentLoggers().Cast<Logger>());
            foreach (var logger in loggers)
            {
                foreach (var appender in logger.Appenders.OfType<IAppender>().ToList())
                {
                    if (appender is ConsoleAppender || appender is ManagedColoredConsoleAppender || appender is ColoredConsoleAppender)
                    {
                        logger.RemoveAppender(appender);
                    }
                }
            }
        }
    }
}
