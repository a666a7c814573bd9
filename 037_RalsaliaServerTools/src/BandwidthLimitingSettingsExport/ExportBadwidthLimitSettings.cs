/*
 * Command-line tool that fetches the bandwidth limiting configuration from a management server as
 * XML and saves it to a folder. Main parses the options into static fields and builds an exporter
 * from them. Run then connects through AdminApiProxy, reads the configuration and writes it to
 * ServerBandwidthSettings.xml in the output folder.
 */
using System;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;
using System.ServiceModel;

namespace Ralsalia.Server.Tools.BandwidthLimitingSettingsExport
{
    [SettingsExport]
    [PublicTool("Configration", "Exporting Bandwidth limiting settings")]
    [QuietTool]
    public class ExportBadwidthLimitSettings
    {
        #region consts
        private readonly string mgmntIpAddress;
        private readonly string outputFolder;
        #endregion

        #region members
        private DateTime startTime;
        /// <summary>
        /// Set by ParseOptions and read once by Main; an option that is not given leaves its field
        /// null.
        /// </summary>
        private static string paramOutputFolder;
        private static string paramMgmtServerAddress;
        private static IAdminApi adminApi;

        /// <summary>
        /// Fixed file name, so each export overwrites the previous file in the same output folder.
        /// </summary>
        private static string BandwidthConfigFileName = "ServerBandwidthSettings.xml";
        #endregion

        #region ctor

        public ExportBadwidthLimitSettings(string mgmntIpAddress, string outputFolder)
        {
            this.mgmntIpAddress = mgmntIpAddress;
            this.outputFolder = outputFolder;
            this.startTime = DateTime.Now;

            // Logging is set up as soon as an exporter exists, before Run contacts the server.
            LogFactory.Init();
            Logger.SetContext(typeof(ExportBadwidthLimitSettings));
        }
        #endregion

        #region static methods

        public static void Main(string[] args)
        {
            // Any argument at all lets the tool proceed; usage is printed only for an empty
            // command line.
            if (args.Length < 1)
            {
                PrintUsage();
                return;
            }

            try
            {
                ParseOptions(args);
                RunExportBadwidthLimitSettings(paramMgmtServerAddress, paramOutputFolder);
            }
            catch (Exception e)
            {
                // Fatal exceptions always propagate. Other exceptions propagate only when some
                // argument equals propagateExcpetions exactly, and are printed otherwise. That
                // flag has no leading dash, so ParseOptions stops when it reaches it, and it must
                // therefore follow all options.
                if (ExceptionUtils.IsExceptionFatal(e)
                    || args.Contains("propagateExcpetions"))
                {
                    throw;
                }

                Console.WriteLine("\rUnhandled exception during Export Bandwidth limiting Config:");
                Console.WriteLine(e);
            }
        }

        private static void RunExportBadwidthLimitSettings(string paramMgmtServerAddress, string paramOutputFolder)
        {
            var exporter = new ExportBadwidthLimitSettings(paramMgmtServerAddress, paramOutputFolder);
            exporter.Run();

        }
        #endregion

        private static IAdminApi ConnectToServer(string mgmtServerAddress)
        {
            return new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtServerAddress));
        }

        private static void ParseOptions(string[] args)
        {
            int index = 0;
            while (index < args.Length)
            {
                string option = args[index];
                // Parsing ends at the first argument without a dash, and everything after it is
                // ignored. Example: -outputFolder out propagateExcpetions -MirageMgmtIp x sets
                // only the folder.
                if (!option.StartsWith("-"))
                {
                    // stop at the first argument that is not an option
                    return;
                }
                switch (option)
                {
                    case "-outputFolder":
                        // Each option takes the next argument as its value. An option at the end
                        // with no value raises IndexOutOfRangeException, which Main handles like
                        // any other error.
                        paramOutputFolder = args[++index];
                        index++;
                        break;
                    case "-MirageMgmtIp":
                        paramMgmtServerAddress = args[++index];
                        index++;
                        break;
                    default:
                        throw new ArgumentException("Unknown option " + option);
                }
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} [options] ", typeof(ExportBadwidthLimitSettings).Name);
            Console.WriteLine("Options: -outputFolder <path> Print output to the file");
            Console.WriteLine("         -MirageMgmtIp <ip>   Provide mgmt server ip");
        }

        /// <summary>
        ///  Exports the bandwidth limiting settings to the output folder.
        /// </summary>
        private void Run()
        {
            Console.WriteLine("=== Export Bandwidth limiting settings ===");
            adminApi = ConnectToServer(mgmntIpAddress);

            var bandwidthLimitingConfigXml = adminApi.GetBandwidthLimitingConfig();
            WriteToFile(bandwidthLimitingConfigXml);
        }

        private void WriteToFile(string serverConfigXml)
        {
            // Creates the folder, including any missing parents, before the file is written.
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            File.WriteAllText(Path.Combine(outputFolder, BandwidthConfigFileName), serverConfigXml);

        }
    }
}
