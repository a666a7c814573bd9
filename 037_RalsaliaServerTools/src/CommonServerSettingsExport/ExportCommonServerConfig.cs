/*
 * Downloads the management server's common configuration XML and saves it unchanged as
 * ServerCommonConfig.xml in a chosen folder. Main turns the -outputFolder and -MirageMgmtIp flags
 * into static fields, then builds an instance and calls Run, which connects, fetches the XML and
 * hands it to WriteToFile. Errors are printed to the console unless ExceptionUtils judges them
 * fatal or a propagateExcpetions token is among the arguments; in those cases they are rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel.Channels;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.CommonServerSettingsExport
{
    [SettingsExport]
    [QuietTool]
    [PublicTool("Configration", "Exporting system configuration")]
    public class ExportCommonServerConfig
    {
        private static string paramOutputFolder;
        private static string paramMgmtServerAddress;
        private readonly string mgmntIpAddress;
        private readonly string outputFolder;
        private DateTime startTime;

        private static IAdminApi adminApi;
        /// <summary>
        /// The name is fixed, so each export into the same folder replaces the previous file.
        /// </summary>
        private static String CommonServerConfigFileName = "ServerCommonConfig.xml";

        public ExportCommonServerConfig(string mgmntIpAddress, string outputFolder)
        {
            this.mgmntIpAddress = mgmntIpAddress;
            this.outputFolder = outputFolder;

            this.startTime = DateTime.Now;

            LogFactory.Init();
            Logger.SetContext(typeof(ExportCommonServerConfig));
        } // ctor

        public static void Main(string[] args)
        {
            // With no arguments at all, only the usage text is printed and nothing is exported.
            if (args.Length < 1)
            {
                PrintUsage();
                return;
            }
            try
            {
                ParseOptions(args);

                RunExportCommonServerConfig(paramMgmtServerAddress, paramOutputFolder);
            }
            catch (Exception e)
            {
                // The raw arguments are searched because ParseOptions stops at a bare
                // propagateExcpetions token instead of rejecting it, so the token can follow the
                // flags.
                if (Ralsalia.Common.Exceptions.ExceptionUtils.IsExceptionFatal(e) || args.Contains("propagateExcpetions"))
                {

                    // We re-throw the exception, so that the nUnit test that is 
                    // calling this program will display at Visual Studio.
                    throw;

                }
                Console.WriteLine("\rUnhandled exception during Export Server Config:");
                Console.WriteLine(e);
            } // catch
        } // Main 

        private static void RunExportCommonServerConfig(string paramMgmtServerAddress, string paramOutputFolder)
        {
            var tool = new ExportCommonServerConfig(paramMgmtServerAddress, paramOutputFolder);

            tool.Run();
        } // RunExportCommonServerConfig

        static IAdminApi ConnectToServer(string mgmtServerAddress)
        {
            return new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtServerAddress));
        }

        static void ParseOptions(string[] args)
        {
            int i = 0;

            while (i < args.Length)
            {
                string arg = args[i];

                if (!arg.StartsWith("-"))
                {
                    // The first token that doesn't start with '-' signals
                    // the parameters section is done, and this is where
                    // we stop looking for them.
                    return;
                }
                switch (arg)
                {
                    // Each value flag takes the next token as its value; if the flag is the last
                    // argument, args[++i] throws IndexOutOfRangeException, which Main prints.
                    case "-outputFolder":
                        paramOutputFolder = args[++i];
                        ++i;
                        break;

                    case "-MirageMgmtIp":
                        paramMgmtServerAddress = args[++i];
                        ++i;
                        break;

                    default:
                        // Any other token that starts with "-" aborts parsing, including a
                        // misspelled flag.
                        throw new ArgumentException("Unknown option " + arg);

                } // switch

            } // while (i < ...)
        }

        static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} [options] ",
                              typeof(ExportCommonServerConfig).Name);
            Console.WriteLine("Options: -outputFolder <path> Print output to the file");
            Console.WriteLine("         -MirageMgmtIp <ip>   Provide mgmt server ip");
        }

        void Run()
        {
            Console.WriteLine("=== Export Common Server Config ===");
            // The proxy is stored in a static field, so it outlives this instance.
            adminApi = ConnectToServer(mgmntIpAddress);
            string serverConfigXml = adminApi.GetCommonServerConfig();
            
            WriteToFile(serverConfigXml);
          }

        private void WriteToFile(string serverConfigXml)
        {
            // CreateDirectory also builds any missing parent folders. Without -outputFolder the
            // path is null: Directory.Exists returns false and CreateDirectory then throws
            // ArgumentNullException.
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            // WriteAllText creates or overwrites the file and writes the server's XML text exactly
            // as received.
            File.WriteAllText(Path.Combine(outputFolder, ExportCommonServerConfig.CommonServerConfigFileName),serverConfigXml);
        }
    }
}
