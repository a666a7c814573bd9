/*
 * Command-line tool that reads configuration values from an XML file and pushes them to a
 * management server in one call. Main parses options into static fields, builds an instance and
 * calls Run. Run connects, loads every ConfigItem attribute into a dictionary, drops keys that
 * should be skipped, then sends what remains. The connection is kept in a static field set by Run,
 * so OverwriteConfigValues relies on Run having connected first.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.CommonServerSettingsExport
{
    /// <summary>
    /// Class to import Common Server Settings from an XML file into the management server.
    /// </summary>
    public class ImportCommonServerConfig
    {
        #region Params

        /// <summary>
        /// Raw option values filled by ParseOptions. The skip and overwrite values stay null when
        /// not given, and ParseKeys turns null into an empty list.
        /// </summary>
        private static string paramMgmtIpAddress;
        private static string paramConfigurationXmlPath;
        private static string paramSkipKeys;
        private static string paramOverwriteKeys;
        #endregion

        private static IAdminApi adminApi;
        
        private string configurationXmlPath;
        private string mgmntIpAddress;
        private List<string> keysToSkip;
        private List<string> keysToOverwrite;
        
        
        public static void Main(string[] args)
        {
            // Fewer than four arguments cannot hold both the server and XML options with their
            // values, so usage is printed instead.
            if (args.Length < 4)
            {
                PrintUsage();
                return;
            }
            try
            {
                ParseOptions(args);
                ImportCommonServerConfig exporter = new ImportCommonServerConfig(paramMgmtIpAddress, paramConfigurationXmlPath, ParseKeys(paramSkipKeys), ParseKeys(paramOverwriteKeys));
                exporter.Run();
            }
            catch (Exception ex)
            {
                // Fatal exceptions are rethrown, as is any exception when a plain
                // propagateExcpetions argument appears anywhere in the list. Anything else is
                // printed and Main returns normally.
                if (ExceptionUtils.IsExceptionFatal(ex) || args.Contains("propagateExcpetions"))
                {
                    throw;
                }

                Console.WriteLine("\rUnhandled exception during Export System Settings and layers:");
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Splits on commas, dropping empty pieces, then trims each piece: " a, b,,c" gives a, b
        /// and c. Null yields an empty list, so callers can use Except and Union without checks.
        /// </summary>
        public static List<string> ParseKeys(string commaSeperatedKeys)
        {
            if(commaSeperatedKeys != null)
            {
                string[] keys = commaSeperatedKeys.Split(new string[]{","}, StringSplitOptions.RemoveEmptyEntries);
                return keys.Select(s => s.Trim()).ToList();    
            }
            return new List<string>();
            
        }

        private static void PrintUsage()
        {
            Console.WriteLine(("Usage: " + (typeof(ImportCommonServerConfig).Name) + " [options] "));
            Console.WriteLine("Options: -inputXmlPath <path> Full path for the server config xml");
            Console.WriteLine("         -MirageMgmtIp <ip>   Provide mgmt server ip");
            Console.WriteLine("         -SkipKeys <key1,key2,key3...>   [Optional] list of config keys to be skipped (will ignore default import behavior and force skip)");
            Console.WriteLine("         -OverwriteKeys <key1,key2,key3...>   [Optional] list of config keys to be overwriten (ill ignore default import behavior and force overwrite)");
           
        }

       

        /// <summary>
        /// Options are matched case-insensitively, and each one consumes the next argument as its
        /// value. Parsing stops quietly at the first argument not starting with a dash, so trailing
        /// words such as propagateExcpetions are left alone, while an unknown dashed option throws.
        /// </summary>
        private static void ParseOptions(string[] args)
        {
            int argNum = 0;
            while (argNum < args.Length)
            {
                string currArg = args[argNum];
                if (currArg.StartsWith("-") == false)
                {
                    break;
                }


                switch (currArg.ToLower())
                {
                    case "-miragemgmtip":
                        paramMgmtIpAddress = args[++argNum];
                        ++argNum;
                        break;

                    case "-inputxmlpath":
                        paramConfigurationXmlPath = args[++argNum];
                        ++argNum;
                        break;

                    case "-skipkeys":
                        paramSkipKeys = args[++argNum];
                        ++argNum;
                        break;

                    case "-overwritekeys":
                        paramOverwriteKeys = args[++argNum];
                        ++argNum;
                        break;

                    default:
                        throw new ArgumentException("Unknown option " + currArg);
                }
            }
        }


        private static IAdminApi ConnectToServer(string mgmtServerAddress)
        {
            IAdminApi api = new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtServerAddress));

            return api;
            
        }

        private static Dictionary<string, string> LoadConfigValuesFromXml(string xmlFile)
        {
            var configurationValues = new Dictionary<string, string>();
            
            string xmlContent = File.ReadAllText(xmlFile, System.Text.Encoding.UTF8);
            using (XmlReader reader = XmlReader.Create(new StringReader(xmlContent)))
            {
                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;
                    // Every attribute of every ConfigItem element becomes a key/value pair, so a
                    // ConfigItem with attributes A="1" and B="2" yields A=1 and B=2. A name seen
                    // again later replaces the earlier value.
                    if ((nType == XmlNodeType.Element) && (reader.IsStartElement("ConfigItem")))
                    {
                        while (reader.MoveToNextAttribute())
                        {
                            configurationValues[reader.Name] = reader.Value;
                        }
                    }
                }
            }

            return configurationValues;
        }

        

        public ImportCommonServerConfig(string mgmntIpAddress, string configurationXmlPath, List<string> skipKeys, List<string> overwriteKeys)
        {
            this.mgmntIpAddress = mgmntIpAddress;
            this.configurationXmlPath = configurationXmlPath;
            this.keysToSkip = skipKeys;
            this.keysToOverwrite = overwriteKeys;
        }

        public void Run()
        {
            Console.WriteLine("=== Import Common Server Configuration ===");
            // Connects before checking the file and stores the proxy in the static field that
            // OverwriteConfigValues uses.
            adminApi = ConnectToServer(mgmntIpAddress);
            if (File.Exists(configurationXmlPath) == false)
            {
                Console.WriteLine("Configuration XML file doesn't exist, exiting...");
                throw new FileNotFoundException("Configuration XML file doesn't exist", configurationXmlPath);
               
            }

            Dictionary<string, string> configValuesFromXml = LoadConfigValuesFromXml(configurationXmlPath);
            Console.WriteLine("{0} configuration items loaded from XML.", configValuesFromXml.Count);
            Console.WriteLine("Skipping ites: {0}", string.Join(",", keysToSkip));
            Console.WriteLine("OverwritingKeys: {0}", string.Join(",", keysToOverwrite));

            // Skipped keys are removed from the dictionary in place, so the following call never
            // sends them.
            ApplyChangesToDefaultImportSetting(configValuesFromXml, this.keysToOverwrite, this.keysToSkip);
            OverwriteConfigValues(configValuesFromXml);

        }

        private void OverwriteConfigValues(Dictionary<string, string> valuesToOverwrite)
        {
            Console.WriteLine("Overwriting values for {0} values.", valuesToOverwrite.Count);
            foreach (var v in valuesToOverwrite)
            {
                // Values over 40 characters are printed as their first 40 characters plus "...",
                // but the full values are still sent.
                Console.WriteLine(string.Format("\t{0}={1}",v.Key, v.Value.Length > 40 ?  v.Value.Substring(0, 40) + "..." : v.Value));
            }
            
            // All remaining values go to the server in a single SetConfigParams call.
            adminApi.SetConfigParams(valuesToOverwrite);

            Console.WriteLine("Update completed.");
            
        }

        private void ApplyChangesToDefaultImportSetting(Dictionary<string, string> importedConfig, List<string> keysToOverwrite, List<string> keysToSkip)
        {
            // Starts from keys whose configuration parameter carries the SkipOnImport attribute,
            // removes any named in the overwrite list regardless of case, then adds the skip list.
            // For example, attribute keys X and Y, overwrite x and skip Z give Y and Z.
            List<string> skipOnImport = ConfigParameter.GetConfigurationListWithAttribute(typeof (SkipOnImport)).ToList();
            skipOnImport = skipOnImport.Except(keysToOverwrite, StringComparer.InvariantCultureIgnoreCase).ToList();
            skipOnImport = skipOnImport.Union(keysToSkip).ToList();
            
            foreach (var key in skipOnImport)
            {
                try
                {
                    // Imported keys are matched ignoring case. When the XML has no such key, First
                    // throws, and the empty catch leaves the dictionary unchanged for that key.
                    string keyToRemove = importedConfig.Keys.First(s => s.Equals(key, StringComparison.InvariantCultureIgnoreCase));
                    if(keyToRemove != null)
                    {
                        importedConfig.Remove(keyToRemove);
                    }
                }
                catch (Exception)
                {

                   
                } 
            }
            
        }
    }
}
