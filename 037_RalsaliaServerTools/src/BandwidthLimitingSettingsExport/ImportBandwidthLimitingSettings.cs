/*
 * Imports a bandwidth-limiting configuration from an XML file into a management server, either
 * sending the file's subnet limits alone or merging them with the server's current ones. Main
 * parses the command-line flags into static fields, then builds an instance that carries them and
 * calls Run. Run connects, reads the server's XML and the file, and turns each Limit element into
 * a SubnetBandwidthLimitInfo through GenerateBandwidthInfos. In merge mode, MergeContent combines
 * the two lists before UpdateSubnetBandwidthLimits is called, and a file entry wins whenever its
 * SubnetMaskV4 matches a current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Channels;
using System.Xml;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.BandwidthLimitingSettingsExport
{
    [QuietTool]
    [PublicTool("Configration", "Import Bandwidth limiting settings")]
    public class ImportBandwidthLimitingSettings
    {
        /// <summary>
        /// Treats two limit entries as equal when their SubnetMaskV4 strings match, ignoring site,
        /// limits and schedule, so a subnet counts once in a merge whatever its other settings are.
        /// </summary>
        private class SubnetBandwidthLimitInfoComparer : IEqualityComparer<SubnetBandwidthLimitInfo>
        {
            public bool Equals(SubnetBandwidthLimitInfo x, SubnetBandwidthLimitInfo y)
            {
                return x.SubnetMaskV4 == y.SubnetMaskV4;
            }

            public int GetHashCode(SubnetBandwidthLimitInfo obj)
            {
                // The hash comes from the mask alone, matching Equals, so Except groups entries by
                // subnet.
                return obj.SubnetMaskV4.GetHashCode();
            }
        }

        /// <summary>
        /// ParseOptions fills these static fields and only Main reads them; a flag that is not
        /// given leaves its field at the default of false or null.
        /// </summary>
        private static bool paramMergeContent;
        private static string paramMgmtServerAddress;
        private static string paramBandwidthSettingsFile;
        private readonly string mgmntIpAddress;
        private readonly bool mergeContent;
        private readonly string bandwidthSettingsFile;
        private DateTime startTime;

        /// <summary>
        /// This field is static and is assigned in Run, so the proxy outlives the instance that
        /// opened it.
        /// </summary>
        private static IAdminApi adminApi;

        public ImportBandwidthLimitingSettings(string mgmntIpAddress, bool mergeContent, string bandwidthSettingsFile)
        {
            this.mgmntIpAddress = mgmntIpAddress;
            this.mergeContent = mergeContent;
            this.bandwidthSettingsFile = bandwidthSettingsFile;

            this.startTime = DateTime.Now;

            LogFactory.Init();
            Logger.SetContext(typeof(ImportBandwidthLimitingSettings));
        } // ctor

        public static void Main(string[] args)
        {
            // With no arguments at all, only the usage text is printed.
            if (args.Length < 1)
            {
                PrintUsage();
                return;
            }
            try
            {
                ParseOptions(args);

                RunImportBadwidthLimitSettings(paramMgmtServerAddress, paramBandwidthSettingsFile, paramMergeContent);
            }
            catch (Exception e)
            {
                // The raw argument array is searched, so a bare propagateExcpetions token triggers
                // the rethrow; ParseOptions stops at such a token rather than rejecting it.
                if (Ralsalia.Common.Exceptions.ExceptionUtils.IsExceptionFatal(e) || args.Contains("propagateExcpetions"))
                {

                    // We re-throw the exception, so that the nUnit test that is 
                    // calling this program will display at Visual Studio.
                    throw;

                }
                Console.WriteLine("\rUnhandled exception during import Bandwidth limiting Config:");
                Console.WriteLine(e);
            } // catch
        } // Main 

        public static void RunImportBadwidthLimitSettings(string paramMgmtServerAddress, string paramBandwidthSettingsFile, bool paramMergeContent)
        {
            var tool = new ImportBandwidthLimitingSettings(paramMgmtServerAddress, paramMergeContent, paramBandwidthSettingsFile);

            tool.Run();
        } // RunImportBadwidthLimitSettings

        static IAdminApi ConnectToServer(string mgmtServerAddress)
        {
            return new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtServerAddress));
        }

        static void ParseOptions(string[] args)
        {
            int i = 0;

            // Each case moves i past the flag and past any value it takes. A value flag given as
            // the last argument makes args[++i] throw IndexOutOfRangeException, which Main reports
            // like any other failure.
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

                    case "-mergeContent":
                        paramMergeContent = true;
                        ++i;
                        break;

                    case "-settingsFile":
                        paramBandwidthSettingsFile = args[++i];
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
                              typeof(ExportBadwidthLimitSettings).Name);
            Console.WriteLine("Options: -mergeContent  merge content of imported configuration with existing.");
            Console.WriteLine("         -settingsFile <path> L:ocation of the bandwidht limiting configuration file (exported file)");
            Console.WriteLine("         -MirageMgmtIp <ip>   Provide mgmt server ip");
        }

        void Run()
        {
            Console.WriteLine("=== Import Bandwidth limiting settings ===");
            adminApi = ConnectToServer(mgmntIpAddress);
            // The server's XML is fetched before the mode is checked, but only the merge branch
            // reads it.
            string currentBandwidnthLimitingXml = adminApi.GetBandwidthLimitingConfig();

            var importedBandwidthConfigXml = this.ReadFromFile(bandwidthSettingsFile);

            IList<SubnetBandwidthLimitInfo> bandwidthInfos;
            if (mergeContent)
            {
                // when merging 2 xml files, the content of the imported file should override values from the current config in case
                // the 2 files export the same config.  
                bandwidthInfos = this.MergeContent(importedBandwidthConfigXml, currentBandwidnthLimitingXml);
                adminApi.UpdateSubnetBandwidthLimits(bandwidthInfos);
            }
            else
            {
                XmlDocument bandwidthXml = new XmlDocument();
                // Clearing the resolver stops the parser from fetching external DTDs or entities
                // that the file may reference.
                bandwidthXml.XmlResolver = null;
                bandwidthXml.LoadXml(importedBandwidthConfigXml);

                adminApi.UpdateSubnetBandwidthLimits(GenerateBandwidthInfos(bandwidthXml));
            }
        }

        private IList<SubnetBandwidthLimitInfo> MergeContent(string importedBandwidthConfigXml, string currentBandwidnthLimitingXml)
        {
            // lets create our documents
            XmlDocument newBandwidthXml = new XmlDocument();
            newBandwidthXml.XmlResolver = null;
            newBandwidthXml.LoadXml(importedBandwidthConfigXml);

            XmlDocument currentBandwidthXml = new XmlDocument();
            currentBandwidthXml.XmlResolver = null;
            currentBandwidthXml.LoadXml(currentBandwidnthLimitingXml);

            IList<SubnetBandwidthLimitInfo> bandwidthInfosNew = GenerateBandwidthInfos(newBandwidthXml);
            IList<SubnetBandwidthLimitInfo> bandwidthInfosCurrent = GenerateBandwidthInfos(currentBandwidthXml);
            
            // Imported entries come first and are kept whole. Except then adds current entries
            // whose mask is absent from the import; because it is a set operation, it also keeps
            // only the first of several current entries that share a mask. Example: imported masks
            // A,B and current masks B,C,C give A, the imported B, then C.
            List<SubnetBandwidthLimitInfo> mergedBandwidthInfos = bandwidthInfosNew.ToList();
            mergedBandwidthInfos.AddRange(bandwidthInfosCurrent.Except(bandwidthInfosNew, new SubnetBandwidthLimitInfoComparer())); // adds only subnets which not exists in imported set.

            return mergedBandwidthInfos;
        }

        private IList<SubnetBandwidthLimitInfo> GenerateBandwidthInfos(XmlDocument bandwidthXml)
        {
            List<SubnetBandwidthLimitInfo> entriesCollection = new List<SubnetBandwidthLimitInfo>();

            // Finds Limit elements at any depth of the document; a file without any yields an
            // empty list.
            XmlNodeList limits = bandwidthXml.GetElementsByTagName("Limit");

            SubnetBandwidthLimitInfo item;
            foreach (XmlNode limit in limits)
            {
                // SubnetMaskV4 is stored as a number and decoded to a string. A missing attribute
                // throws NullReferenceException and a non-numeric one throws FormatException,
                // which aborts the whole import.
                string subnetMaskAddress = NetUtils.DecodeSubnetMaskV4(long.Parse(limit.Attributes["SubnetMaskV4"].Value));

                // Site, StartTime, EndTime and DaysOfWeek are required in the same way; only the
                // two limits may be absent.
                String site = limit.Attributes["Site"].Value;
                // An absent limit attribute becomes null rather than zero.
                long? downloadLimit = AttributeExists(limit, "DownloadLimit") ? (long?)long.Parse(limit.Attributes["DownloadLimit"].Value) : null;
                long? uploadLimit = AttributeExists(limit, "UploadLimit") ? (long?)long.Parse(limit.Attributes["UploadLimit"].Value) : null;
                string startTime = limit.Attributes["StartTime"].Value;
                string endTime = limit.Attributes["EndTime"].Value;
                byte daysOfWeek = (byte)DaysOfWeekUtility.DaysOfWeekFromString(limit.Attributes["DaysOfWeek"].Value);

                item = new SubnetBandwidthLimitInfo(subnetMaskAddress, site, downloadLimit, uploadLimit, startTime, endTime,
                    daysOfWeek);

                entriesCollection.Add(item);
            }

            return entriesCollection;
        }

        private bool AttributeExists(XmlNode node, string attributeName)
        {
            // The check is null-safe on both the node and its attribute collection, so a node with
            // no attributes reads as missing.
            return node != null && node.Attributes != null && node.Attributes[attributeName] != null;
        }

        private string ReadFromFile(string serverConfigXml)
        {
            // Checked first so that a bad path fails with a FileNotFoundException carrying the
            // file name before any XML from the file is parsed.
            if (!File.Exists(serverConfigXml))
            {
                throw new FileNotFoundException("Bandwidth config file not found.", serverConfigXml);
            }

            return File.ReadAllText(serverConfigXml);
        }
    }
}
