/*
 * Shared driver for the mass tools: Go parses arguments, connects to the admin API, sets
 * credentials and hands the connection and parameters to the given IMassOperation, returning its
 * result as the exit code. The connection, helper, paths and tool name live in static fields so
 * the static helpers below use the connection Go opened; they only work after Go has connected.
 * Syntax errors print usage, other errors print the exception; both return 1 and, when an output
 * CSV path was parsed, overwrite it with a global error line. The connection is closed in every
 * case.
 */
namespace Ralsalia.Server.Tools.MassOperation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Tools.Common;

    public class MassOperation
    {
        /// <summary>
        /// Static, so all instances in the process share one connection; set by Go.
        /// </summary>
        private static AdminApiProxy adminApi;
        public static AdminApiUtils adminApiUtils;
        private static string outputCsvPath;
        private static string commandName;

        public MassOperation(string commandName)
        {
            // The constructor writes a static field; the name is used in the banner, the usage
            // text and generated collection names.
            MassOperation.commandName = commandName;
        }

        public int Go(IMassOperation massOperation, string[] args)
        {
            try
            {
                Console.WriteLine("EvteTo Mirage " + commandName + " Tool");
                var argumentsParser = new ArgumentsParser(new List<string>(args));
                // Stored before connecting, so a connection failure can still be recorded in the
                // results file.
                outputCsvPath = argumentsParser.Parameters.outputCsvPath;
                adminApi = Utils.ConnectToServer(argumentsParser.Parameters.serverAddress, Console.Out);
                argumentsParser.SetUsernameAndPassword(adminApi);
                adminApiUtils = new AdminApiUtils(adminApi);
                var result = massOperation.InvokeOperations(adminApi, argumentsParser.Parameters, Console.Out, Console.Error);

                return result;
            }
            catch (SyntaxException syntaxException)
            {
                // If argument parsing failed before outputCsvPath was assigned, no results file is
                // written.
                if (!string.IsNullOrEmpty(outputCsvPath))
                {
                    WriteLogToResultsFile(syntaxException.Message, outputCsvPath);
                }

                Console.Error.WriteLine();
                Console.Error.WriteLine(@"Syntax error: " + syntaxException.Message);
                Console.Error.WriteLine();

                // Only syntax errors print usage; other exceptions print the exception and its
                // inner exception.
                ArgumentsParser.PrintUsage(commandName);

                return 1;
            }
            catch (Exception exception)
            {
                if (!string.IsNullOrEmpty(outputCsvPath))
                {
                    WriteLogToResultsFile(exception.Message, outputCsvPath);
                }

                Console.Error.WriteLine(@"Caught exception: {0}", exception);
                Console.Error.WriteLine(@"Inner exception: {0}", exception.InnerException);

                return 1;
            }
            finally
            {
                // Runs on success and on failure; adminApi may still be unset if connecting
                // failed.
                Utils.SafeCloseConnection(adminApi);
            }
        }

        public static void WriteLogToResultsFile(string msg, string fileName)
        {
            // A StreamWriter opened on a path replaces the existing contents, so the file ends up
            // with just the header and one error line.
            using (TextWriter tw = new StreamWriter(fileName))
            {
                tw.WriteLine(string.Format("{0}, {1}", "Machine Name", "Validation Details"));
                tw.WriteLine(string.Format("{0}, {1}", "Global Error", msg));
            }

            Console.Out.WriteLine(msg);
        }

        public static string GetOuName(string ouNameFromCsvLine, string ouNameFromGlobalParams, string cvdName)
        {
            try
            {
                string ouName;
                // Precedence is CSV line, then global parameter, then the server's value for the
                // CVD; the literal none at either level forces an empty OU and skips the lookup,
                // e.g. an empty CSV value with global none gives an empty string.
                if (ouNameFromCsvLine == "none")
                {
                    ouName = "";
                }
                else if (!string.IsNullOrEmpty(ouNameFromCsvLine))
                {
                    ouName = ouNameFromCsvLine;
                }
                else if (ouNameFromGlobalParams == "none")
                {
                    ouName = "";
                }
                else if (!string.IsNullOrEmpty(ouNameFromGlobalParams))
                {
                    ouName = ouNameFromGlobalParams;
                }
                else
                {
                    ouName = adminApiUtils.GetCvdOuName(cvdName);
                }

                return ouName == null ? null : ouName.Trim();
            }
            catch (SyntaxException)
            {
                // A SyntaxException from the lookup yields null instead of ending the run.
                return null;
            }
        }

        public static string GetDomainName(string domainNameFromCsvLine, string domainNameFromGlobalParams, string cvdName)
        {
            try
            {
                string domainName;
                // Same precedence as GetOuName but with no none keyword; null or empty values fall
                // through to the server lookup.
                if (!string.IsNullOrEmpty(domainNameFromCsvLine))
                {
                    domainName = domainNameFromCsvLine;
                }
                else if (!string.IsNullOrEmpty(domainNameFromGlobalParams))
                {
                    domainName = domainNameFromGlobalParams;
                }
                else
                {
                    domainName = adminApiUtils.GetCvdDomainName(cvdName);
                }

                return domainName == null ? null : domainName.Trim();
            }
            catch (SyntaxException)
            {
                return null;
            }
        }

        public static bool IsVolumeExist(int volumeId)
        {
            bool result = false;
            var volumeIds = new List<int> { volumeId };
            var volumes = adminApi.GetVolumes(volumeIds);
            // Returns true only when the lookup returns exactly one volume. Example: one ID
            // requested and 0 returned gives false.
            if (volumes.Count == 1)
            {
                result = true;
            }

            return result;
        }

        public static CollectionId GetCollectionId(string name)
        {
            // Linear scan of all collections with an exact, case-sensitive name match; the first
            // match wins and null means not found.
            var allCollectionInfos = adminApi.ListAllCollections();
            string collectionNameInWestCoast;
            foreach (var item in allCollectionInfos)
            {
                collectionNameInWestCoast = item.Name;
                if (name.Equals(collectionNameInWestCoast))
                {
                    return item.CollectionId;
                }
            }

            return null;
        }

        public static CollectionId GetCollectionId(string name, string description)
        {
            CollectionId id = null;
            FilterExpression filterExpression = null;
            // Without a name a new collection gets a generated name; a given name is looked up
            // first.
            if (string.IsNullOrEmpty(name))
            {
                name = GetNewCollectionName();
            }
            else
            {
                id = GetCollectionId(name);
            }

            // A description given for an existing collection updates it; a null or empty one
            // becomes empty and leaves an existing collection untouched.
            if (string.IsNullOrEmpty(description))
            {
                description = "";
            }
            else if (id != null)
            {
                UpdateCollectionDescription(id, description);
            }

            if (id == null)
            {
                Console.WriteLine(@"Creating collection: {0}", name);
                // Reached when no name was given or no collection matched; the new collection gets
                // a null filter expression.
                id = adminApi.AddCollection(name, description, filterExpression);
            }

            return id;
        }

        private static string GetNewCollectionName()
        {
            // Combines the tool name with the local date and time, so runs at different times get
            // different names.
            return string.Format("{0} {1}", commandName, DateTime.Now);
        }

        private static void UpdateCollectionDescription(CollectionId collectionId, string description)
        {
            IList<CollectionId> collectionIds = new List<CollectionId>();
            collectionIds.Add(collectionId);
            // Fetches the current info so name and filter are sent back unchanged and only the
            // description changes.
            var collectionInfo = adminApi.GetCollections(collectionIds)[0];
            if (collectionInfo != null)
            {
                adminApi.UpdateCollectionInfo(collectionId, collectionInfo.Name, description, collectionInfo.Filter);
            }
        }
    }
}
