/*
 * Console tool that writes configuration parameters to the database named by its server and
 * catalog arguments. Main takes either a single key and value or the path of an XML settings file.
 * Both paths end in SetDatabaseValuesLogic.SetDatabaseValues, whose result becomes the exit code,
 * and only the file path has its keys normalized by FixCaseOfParams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.ConfigEnvironments;

using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;

using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Registration;

namespace Ralsalia.Server.Tools.Installation
{
    public static class SetDatabaseValues
    {

        public static int Main(string[] args)
        {
            // Three arguments mean a settings file and four mean a single key and value; any other
            // count prints usage and returns 2.
            if (args.Length < 3 || args.Length > 4)
            {
                PrintUsage();
                return 2;
            }

            string dbServer = args[0];

            string dbCatalog = args[1];

            if (SingleValue(args))
            {
                string key = args[2];

                string value = args[3];

                return WriteValuesToDatabase(dbServer, dbCatalog, new Dictionary<string, string>() { { key, value } });
            }
            else
            {
                string filePath = args[2];

                return SetConfigParamsFromFile(dbServer, dbCatalog, filePath);
            }
        }

        private static bool SingleValue(string[] args)
        {
            return args.Length == 4;
        }

        private static int WriteValuesToDatabase(string dbServer, string dbCatalog, IDictionary<string, string> configs)
        {
            return SetDatabaseValuesLogic.SetDatabaseValues(dbServer, dbCatalog, configs);
        }

        private static void PrintUsage()
        {
            Console.WriteLine("\t\t  {0} <db-server> <db-catalog>\t<key> <value>", typeof(SetDatabaseValues).Name);
            Console.WriteLine("\t\t  {0} <db-server> <db-catalog>\t<fileName>", typeof(SetDatabaseValues).Name);
        }

        /// <summary>
        /// Reads the file and deserializes it as AppSettings. A missing file, malformed XML or
        /// duplicate keys in ToDictionary throw out of Main, since nothing here catches them.
        /// </summary>
        private static int SetConfigParamsFromFile(string dbServer, string dbCatalog, string filePath)
        {
            string settingsXml = File.ReadAllText(filePath);
            AppSettings appSettings = XmlUtils.XmlDeserializeObjectFromString<AppSettings>(settingsXml);
            IDictionary<string, string> configs = appSettings.InputConfigParams.ToDictionary(x => x.Key, x => x.Value);

            configs = FixCaseOfParams(configs);


            return SetDatabaseValuesLogic.SetDatabaseValues(dbServer, dbCatalog, configs);
        }

        /// <summary>
        /// Replaces each key with the name returned by ConfigParameter.ValidateParameter when that
        /// name differs; a null result keeps the original key. Two input keys that resolve to the
        /// same name make Add throw ArgumentException.
        /// </summary>
        private static IDictionary<string, string> FixCaseOfParams(IDictionary<string, string> paramsToSet)
        {
            IDictionary<string, string> newParams = new Dictionary<string, string>(paramsToSet.Count);

            foreach (string param in paramsToSet.Keys)
            {
                string newKey = ConfigParameter.ValidateParameter(param);
                if ( newKey != null && newKey != param )
                {
                    newParams.Add(newKey, paramsToSet[param]);
                    Console.WriteLine("Fixed case in parameter {0} to {1}", param, newKey);
                }
                else
                {
                    newParams.Add(param, paramsToSet[param]);
                }        
            }

            return newParams;
        }
    }


}
