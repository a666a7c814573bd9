/*
 * Console entry point that exports the USMT folders known to a management server. Options are
 * parsed into static fields, then a USMTFileShipper built from them runs the export. Exceptions
 * from the export are printed and swallowed, unless they are fatal or the literal argument
 * "propagateExcpetions" is present, in which case they are rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Server.Tools.Sis
{
    [SettingsExport]
    [DevTool("SIS", "Export USMT folder to local path")]
    public class ExportUSMTFiles
    {
        /// <summary>
        /// Set only by ParseOptions; each stays null when its option is absent.
        /// </summary>
        private static string paramOutputFolder;
        private static string paramMgmtServerAddress;

        public static void Main(string[] args)
        {
            if (!GetOptions(args))
                return;

            try
            {
                var exporter = new USMTFileShipper(paramMgmtServerAddress, paramOutputFolder);
                exporter.ExportFiles();
            }
            catch (Exception ex)
            {
                // The flag is matched as an exact argument anywhere in args, independently of
                // option parsing.
                if (ex.IsExceptionFatal() || args.Contains("propagateExcpetions"))
                    throw;

                Console.WriteLine("\rUnhandled exception during Export USMT:");
                Console.WriteLine(ex);
            }
        }

        private static bool GetOptions(IList<string> args)
        {
            if (args.Count < 1)
            {
                Console.WriteLine("Usage: {0} [options] ", typeof(ExportUSMTFiles).Name);
                Console.WriteLine("Options: -outputFolder <path> Print output to the file");
                Console.WriteLine("         -MirageMgmtIp <ip>   Provide mgmt server ip");
                return false;
            }
            // Parsing runs outside Main's try block, so an unknown option's ArgumentException
            // escapes Main.
            ParseOptions(args.ToArray());
            return true;
        }

        /// <summary>
        /// Parsing stops silently at the first argument without a leading dash, and later arguments
        /// are ignored. An option given last with no value makes args[++argCount] read past the
        /// array and throw.
        /// </summary>
        private static void ParseOptions(String[] args)
        {
            int argCount = 0;
            string paramName;

            while (argCount < args.Length)
            {
                paramName = args[argCount];
                if (!paramName.StartsWith("-"))
                {
                    return;
                }
                switch (paramName)
                {
                    case "-outputFolder":
                        // The pre-increment reads the value after the option, and the next
                        // increment moves past that value to the following option.
                        paramOutputFolder = args[++argCount];
                        argCount++;
                        continue;
                    case "-MirageMgmtIp":
                        paramMgmtServerAddress = args[++argCount];
                        argCount++;
                        continue;
                }
                throw new ArgumentException("Unknown option " + paramName);
            }
        }
    }
}
