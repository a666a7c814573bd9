/*
 * Changes log4net settings at runtime and stores them: the root logging level, and a rolling file
 * appender's file path, maximum file size and backup count. Most public setters first change the
 * live repository, by setting the root level or finding the appender by name. They then rewrite
 * the matching value in the log4net XML config file beside the executable. Every config edit
 * follows one path: load the XML without an external resolver, select nodes with an XPath built
 * from the appender and parameter names, set every match, and save back to the same path. Readers
 * either query the live appender or read the XML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using System.Xml;
using System.Xml.XPath;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Common.Logger
{
    public class LogAdapter
    {
        /// <summary>
        /// Names of the param elements whose value attributes are edited in the config file; the
        /// XPath match on these names is case-sensitive.
        /// </summary>
        private const string MaximumFileSizeProperty = "MaximumFileSize";
        private const string MaxSizeRollBackupsProperty = "MaxSizeRollBackups";
        private const string FileProperty = "File";
        public const string Log4NetConfigFilePostfix = ".log4net.config";

        /// <summary>
        /// Changes only the running process and leaves the config file alone, so loading log4net
        /// from that file again brings back the file's level.
        /// </summary>
        public static void SetLogLevelInMemory(string level)
        {
            Level requestedLevel = ParseLevel(level);
            SetRootLogLevelInMemory(requestedLevel);
        }

        /// <summary>
        /// Sets the live level before writing the file, so if loading or saving the file fails, the
        /// running level has already changed when the exception propagates. An unknown name throws
        /// from ParseLevel before anything changes.
        /// </summary>
        public static void SetLogLevel(string level)
        {
            Level requestedLevel = ParseLevel(level);
            SetRootLogLevelInMemory(requestedLevel);
            SetRootLogLevelInConfigFile(GetLog4NetConfigFilePath(), requestedLevel);
        }

        /// <summary>
        /// Updates the live appender and then the config file beside the executable. The in-memory
        /// step throws when no appender has that name, and in that case the file is not touched.
        /// </summary>
        public static void SetRollingFileAppenderLogPath(string appenderName, string newPath)
        {
            SetRollingFileAppenderLogPathInMemory(appenderName, newPath);
            SetRollingFileAppenderLogPathInConfigFile(GetLog4NetConfigFilePath(), appenderName, newPath);
        }

        /// <summary>
        /// Edits only the given config file and leaves the running appender unchanged.
        /// </summary>
        public static void SetRollingFileAppenderLogPath(string log4netConfigPath, string appenderName, string newPath)
        {
            SetRollingFileAppenderLogPathInConfigFile(log4netConfigPath, appenderName, newPath);
        }

        /// <summary>
        /// Reads the live appender rather than the file, so its answer can differ from
        /// GetRollingFileAppenderLogPath. Returns null both when no appender matches and when the
        /// match is not a RollingFileAppender.
        /// </summary>
        public static string GetRollingFileAppenderFullLogPath(String appenderName)
        {
            IAppender appender = GetAppender(appenderName);
            if (appender is RollingFileAppender)
            {
                return ((RollingFileAppender)appender).File;
            }

            return null;
        }

        /// <summary>
        /// Returns the first matching value in document order; if the XPath matches nothing,
        /// indexing the empty list throws ArgumentOutOfRangeException.
        /// </summary>
        public static string GetRollingFileAppenderLogPath(string configFile, string appenderName)
        {
            XmlDocument configDoc = LoadConfigXml(configFile);
            XPathNavigator navigator = configDoc.CreateNavigator();
            string valueXpath = GetAppenderValueXpath(appenderName, FileProperty);
            return GetValues(navigator, valueXpath)[0];
        }

        /// <summary>
        /// maxLogFileSize goes as a string to both the appender and the file, so forms such as 10MB
        /// are interpreted by log4net, not here.
        /// </summary>
        public static void SetRollingFileAppenderRollingParams(string appenderName, string maxLogFileSize, int numberOfLogFiles)
        {
            SetRollingFileAppenderRollingParamsInMemory(appenderName, maxLogFileSize, numberOfLogFiles);
            SetRollingFileAppenderRollingParamsInConfigFile(GetLog4NetConfigFilePath(), appenderName, maxLogFileSize, numberOfLogFiles);
        }

        /// <summary>
        /// Appends the postfix to whatever Win32Real.MyExecutablePath returns; a path ending in
        /// svc.exe becomes svc.exe.log4net.config.
        /// </summary>
        public static string GetLog4NetConfigFilePath()
        {
            return Win32Real.MyExecutablePath() + Log4NetConfigFilePostfix;
        }

        /// <summary>
        /// Throws when no appender matches, but does nothing, with no error, when the match is some
        /// other appender type. ActivateOptions is what makes the new size and backup count take
        /// effect on the running appender.
        /// </summary>
        private static void SetRollingFileAppenderRollingParamsInMemory(string appenderName, string maxLogFileSize, int numberOfLogFiles)
        {
            IAppender appender = GetAppender(appenderName);
            if (appender == null)
            {
                throw new Exception(String.Format("Failed to find log appender named {0}", appenderName));
            }

            if (appender is RollingFileAppender)
            {
                RollingFileAppender rfa = (RollingFileAppender)appender;
                rfa.MaximumFileSize = maxLogFileSize;
                rfa.MaxSizeRollBackups = numberOfLogFiles;
                rfa.ActivateOptions();
                // Attaches the appender to the root logger again after reconfiguring it, only when
                // the root logger already holds it.
                if (((Hierarchy)LogManager.GetRepository()).Root.GetAppender(appender.Name) != null)
                {
                    BasicConfigurator.Configure(LogManager.GetRepository(), appender);
                }
            }
        }

        /// <summary>
        /// Loads and saves once for both values, whereas the path setter does its own load and save
        /// for its one value. If one param is missing from the file, that param is skipped and the
        /// other is still written.
        /// </summary>
        private static void SetRollingFileAppenderRollingParamsInConfigFile(string log4netConfigPath, string appenderName, string maxLogFileSize, int numberOfLogFiles)
        {
            XmlDocument configDoc = LoadConfigXml(log4netConfigPath);
            XPathNavigator navigator = configDoc.CreateNavigator();
            SetAppenderValueInConfig(navigator, appenderName, MaximumFileSizeProperty, maxLogFileSize);
            // Invariant culture keeps the number in plain digits, e.g. 5 is written as 5 whatever
            // the machine's locale.
            SetAppenderValueInConfig(navigator, appenderName, MaxSizeRollBackupsProperty,
                                     numberOfLogFiles.ToString(CultureInfo.InvariantCulture));
            configDoc.Save(log4netConfigPath);
        }

        private static void SetRollingFileAppenderLogPathInConfigFile(string log4netConfigPath, string appenderName, string newPath)
        {
            SetAppenderValueInConfig(log4netConfigPath, appenderName, FileProperty, newPath);
        }

        private static void SetRollingFileAppenderLogPathInMemory(string appenderName, string newPath)
        {
            IAppender appender = GetAppender(appenderName);
            if (appender == null)
            {
                throw new Exception(String.Format("Failed to find log appender named {0}", appenderName));
            }
            // As with the rolling parameters, a non-rolling appender with this name is left
            // unchanged without error; ActivateOptions makes the appender switch to the new path.
            if (appender is RollingFileAppender)
            {
                RollingFileAppender rfa = (RollingFileAppender)appender;
                rfa.File = newPath;
                rfa.ActivateOptions();
            }
        }

        /// <summary>
        /// Setting Root.Level affects every logger that has no level of its own, since log4net
        /// loggers inherit the nearest ancestor's level.
        /// </summary>
        private static void SetRootLogLevelInMemory(Level requestedLevel)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.Level = requestedLevel;
        }

        private static void SetRootLogLevelInConfigFile(string log4netConfigPath, Level requestedLevel)
        {
            // If the file has no root level element, nothing is changed but the document is still
            // saved.
            SetValueAndSave(log4netConfigPath, "/configuration/log4net/root/level/@value",requestedLevel.Name);
        }

        /// <summary>
        /// Linear scan over all appenders in the repository, compared with invariant culture and
        /// ignoring case; the first match wins and null means none. For example, rollingfile
        /// matches an appender named RollingFile, though the XPath lookups for the same name are
        /// case-sensitive.
        /// </summary>
        private static IAppender GetAppender(string appenderName)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            IAppender[] appenders = hierarchy.GetAppenders();
            foreach (IAppender appender in appenders)
            {
                if (appenderName.Equals(appender.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return appender;
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts only these seven names, compared ordinally and ignoring case; e.g. warn matches
        /// Level.Warn's name WARN. Other names such as ALL or OFF, the empty string and null all
        /// reach the exception.
        /// </summary>
        private static Level ParseLevel(String level)
        {
            if (String.Equals(level, Level.Verbose.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Level.Verbose;
            }
            if (String.Equals(level, Level.Trace.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Level.Trace;
            }
            if (String.Equals(level, Level.Debug.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Level.Debug;
            }
            if (String.Equals(level, Level.Info.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Level.Info;
            }
            if (String.Equals(level, Level.Warn.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Level.Warn;
            }
            if (String.Equals(level, Level.Error.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Level.Error;
            }
            if (String.Equals(level, Level.Fatal.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Level.Fatal;
            }

            throw new ApplicationException("Unknown log level: " + level);
        }

        private static XmlDocument LoadConfigXml(string log4netConfigPath)
        {
            XmlDocument configDoc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities that the file
            // references.
            configDoc.XmlResolver = null;
            configDoc.Load(log4netConfigPath);
            return configDoc;
        }

        private static void SetAppenderValueInConfig(string log4netConfigPath, string appenderName, string valueName, string value)
        {
            string valueXpath = GetAppenderValueXpath(appenderName, valueName);
            SetValueAndSave(log4netConfigPath, valueXpath, value);
        }

        private static void SetAppenderValueInConfig(XPathNavigator navigator, string appenderName, string valueName, string value)
        {
            string valueXpath = GetAppenderValueXpath(appenderName, valueName);
            SetValue(navigator, valueXpath, value);
        }

        /// <summary>
        /// Each call reloads the file from disk and saves it back, so two calls in a row make two
        /// full read-write cycles.
        /// </summary>
        private static void SetValueAndSave(string log4netConfigPath, string valueXpath, string value)
        {
            XmlDocument configDoc = LoadConfigXml(log4netConfigPath);
            XPathNavigator navigator = configDoc.CreateNavigator();
            SetValue(navigator, valueXpath, value);
            configDoc.Save(log4netConfigPath);
        }

        /// <summary>
        /// Writes the value into every matching node. The navigator comes from an XmlDocument, so
        /// changes go straight into that document; zero matches leave it unchanged.
        /// </summary>
        private static void SetValue(XPathNavigator navigator, string valueXpath, string value)
        {
            XPathNodeIterator iterator = navigator.Select(valueXpath);
            foreach (XPathNavigator iteratorNavigator in iterator)
            {
                iteratorNavigator.SetValue(value);
            }
        }

        private static List<string> GetValues(XPathNavigator navigator, string valueXpath)
        {
            List<string> values = new List<string>();
            XPathNodeIterator iterator = navigator.Select(valueXpath);
            foreach (XPathNavigator iteratorNavigator in iterator)
            {
                values.Add(iteratorNavigator.Value);
            }

            return values;
        }

        private static string GetAppenderValueXpath(string appenderName, string valueName)
        {
            // For appender RollingFile and value File this gives
            // /configuration/log4net/appender[@name='RollingFile']/param[@name='File']/@value.
            // Only param elements with name and value attributes are matched, and both names are
            // inserted as given inside single quotes.
            return string.Format("/configuration/log4net/appender[@name='{0}']/param[@name='{1}']/@value", appenderName, valueName);
        }
    }
}
