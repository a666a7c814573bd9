using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Reflection;
using System.IO;

using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.ConfigEnvironments;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.Common
{
    internal static class ToolsCommonUtils
    {
        /// <summary>
        /// Appends the exception data and inner exceptions to the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="e">The exception.</param>
        /// <returns>The message with the exception details.</returns>
        public static string AddExceptionDataToMessage(string message, Exception e)
        {
            // A null message yields null even when an exception is given, so callers cannot rely
            // on a non-null result.
            if (message == null)
            {
                return null;
            }
            // With no exception the message is returned unchanged, without a trailing newline.
            if (e == null)
            {
                return message;
            }
            var builder = new StringBuilder();
            builder.AppendLine(message);
            IDictionary data = e.Data;
            // The data section is written only when the exception carries entries; keys print in
            // the dictionary's own order.
            if (data.Count != 0)
            {
                builder.AppendLine("Exception data:");
                foreach (var key in data.Keys)
                {
                    builder.Append(key).Append(" = ").Append(data[key]).AppendLine();
                }
            }
            // At most nine inner levels are written (level runs 1 to 9), and the walk stops early
            // on a self-referencing inner exception, so a cyclic chain cannot loop forever. A
            // longer chain is cut off, but the full text still follows below.
            var current = e;
            for (byte level = 1; level < 10 && current.InnerException != null && !current.InnerException.Equals(current); level++, current = current.InnerException)
            {
                builder.AppendLine(string.Format("Inner exception ({0}):", level));
                builder.AppendLine(current.InnerException.Message);
                builder.AppendLine(current.InnerException.StackTrace);
            }
            // The outermost exception's ToString comes last; the loop walks a separate variable,
            // so e is still the outermost exception here.
            builder.AppendLine(e.ToString());
            return builder.ToString();
        }

        /// <summary>
        /// Gets the volume id by name.
        /// </summary>
        /// <param name="adminApi">The admin API.</param>
        /// <param name="volumeName">Volume name to get volume id for it.</param>
        /// <returns>The volume id.</returns>
        public static int GetVolumeId(IAdminApi adminApi, string volumeName)
        {
            // No page size is set, so the count check below depends on the default page holding
            // every match for this name.
            var pageProperties = new PageProperties();
            AddVolumeNameFilterForVolume(pageProperties, volumeName);
            var queryPage = adminApi.NextVolumes(pageProperties);
            // Both zero matches and more than one match are reported as a bad name, so a name
            // shared by several volumes never resolves to an id.
            if (queryPage.Elements.Count == 1)
            {
                return queryPage.Elements[0].Id;
            }
            throw new SyntaxException(string.Format("Bad volume name: {0}", volumeName));
        }

        /// <summary>
        /// Adds the CVD name filter.
        /// </summary>
        /// <param name="pageProperties">Query page properties.</param>
        /// <param name="volumeName">Volume name to add the filter for.</param>
        public static void AddVolumeNameFilterForCvd(PageProperties pageProperties, string volumeName)
        {
            // Any existing filter is wrapped inside a new AND, so repeated calls keep narrowing
            // the result rather than replacing earlier conditions.
            var logicalAndExpression = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                logicalAndExpression.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = logicalAndExpression;
            // This matches on the CVD-count volume name property; use it only with queries over
            // volumes with CVD counts.
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.VOLUME_NAME, QueryFilterOperator.Eq, volumeName));
        }


        /// <summary>
        /// Adds the volume name filter.
        /// </summary>
        /// <param name="pageProperties">Query page properties.</param>
        /// <param name="volumeName">Volume name to add the filter for.</param>
        public static void AddVolumeNameFilterForVolume(PageProperties pageProperties, string volumeName)
        {
            var logicalAndExpression = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                logicalAndExpression.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = logicalAndExpression;
            // Same wrapping as the CVD variant, but it filters on the plain volume name property.
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.VOLUME_NAME, QueryFilterOperator.Eq, volumeName));
        }

        /// <summary>
        /// Create windows event logger
        /// </summary>
        public static IBasicEventLogger CreateWinEventLogger()
        {
            return new BasicEventLogger(EventSource.Tools, "ToolsEventLogger");
        }

        /// <summary>
        /// Builds the create storage.
        /// </summary>
        /// <param name="dbServer">Database server name, associated with this appliance.</param>
        /// <param name="dbCatalog">Database catalog name, associated with this appliance.</param>
        /// <returns>Database Environment.</returns>
        public static IDatabaseEnvironment CreateEnvironment(string dbServer, string dbCatalog)
        {
            IDatabaseEnvironment databaseEnvironment;
            IStorage storage;
            // The storage is built and then dropped here; each call creates a fresh storage and
            // reloads config.
            CreateStorage(dbServer, dbCatalog, out storage, out databaseEnvironment);
            return databaseEnvironment;
        }

        /// <summary>
        /// Get Storage
        /// </summary>
        /// <param name="dbServer">Database server name, associated with this appliance.</param>
        /// <param name="dbCatalog">Database catalog name, associated with this appliance.</param>
        /// <returns>Database Storage.</returns>
        public static IStorage GetStorage(string dbServer, string dbCatalog)
        {
            IDatabaseEnvironment databaseEnvironment;
            IStorage storage;
            CreateStorage(dbServer, dbCatalog, out storage, out databaseEnvironment);
            return storage;
        }
        /// <summary>
        /// Builds the create storage.
        /// </summary>
        /// <param name="dbServer">Database server name, associated with this appliance.</param>
        /// <param name="dbCatalog">Database catalog name, associated with this appliance.</param>
        /// <param name="databaseEnvironment">Database environment.</param>
        /// <param name="storage">Database storage.</param>
        private static void CreateStorage(string dbServer, string dbCatalog, out IStorage storage, out IDatabaseEnvironment databaseEnvironment)
        {
            // This writes into the shared tools config provider, so the last server and catalog
            // passed win for every later user of that provider.
            DatabaseBasedConfigProvider configProvider = ToolsEntryPoint.ConfigProvider;
            configProvider.SetConfigString("dbServer", dbServer);
            configProvider.SetConfigString("dbServerCatalog", dbCatalog);
            // The storage is created before the environment because the environment is built on
            // top of it.
            storage = new ServerStorage(CreateWinEventLogger());
            databaseEnvironment = NonClusteredServerCommonEnvironment.CreateDatabaseEnvironment(storage);
            // Version checking is switched off globally before the config load and is never
            // switched back on here.
            VersionUtils.AssertVersion = false;
            configProvider.LoadCommonConfigFromDatabase(databaseEnvironment);
        }

        /// <summary>
        /// Extract db name for tools from its config
        /// </summary>
        public static string GetToolsDbName()
        {
            return ToolsDbParameter("dbServer");
        }

        /// <summary>
        /// Extract db catalog for tools from its config
        /// </summary>
        public static string GetToolsDbCatalog()
        {
            return ToolsDbParameter("dbServerCatalog");
        }

        /// <summary>
        /// Extract a db parameter for tools from its config
        /// </summary>
        private static string ToolsDbParameter(string configParameter)
        {
            String value = null;
            try
            {
                // The tools config is read from the folder that holds this assembly, not from the
                // working directory.
                var execAssembly = Assembly.GetExecutingAssembly().Location;
                var assemblyFolder = Path.GetDirectoryName(execAssembly);
                value = ConfigurationManagerUtils.ReadParamFromServerToolsConfig(assemblyFolder, configParameter);
            }
            catch (Exception e)
            {
                // The error is echoed to the console and then rethrown, so callers still see the
                // original exception.
                Console.WriteLine("Error ToolsDbParameter : {0}", e.Message);
                throw;
            }
            return value;
        }

        /// <summary>
        /// Handles the parse input CSV file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public static IList<ImageIdentifier> ParseInputCsvFile(String filePath)
        {
            IList<ImageIdentifier> input = new List<ImageIdentifier>();
            using (var sr = new StreamReader(filePath))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Only lines that start with '#' are skipped; blank lines and indented
                    // comments are passed to the parser.
                    if (line.StartsWith("#"))
                    {
                        continue;
                    }

                    input.Add(ImageIdentifier.Parse(line));
                }
            }

            return input;
        }

        /// <summary>
        /// Handles the back stacks validation.
        /// </summary>
        /// <param name="adminApi">The admin API.</param>
        /// <param name="imageIdentifiers">The image identifiers.</param>
        /// <param name="serverEventMajorCode">The server event major code.</param>
        /// <param name="serverEventMinorCode">The server event minor code.</param>
        public static void ValidateImageIdentifiers(IAdminApi adminApi, IEnumerable<ImageIdentifier> imageIdentifiers, ServerEventMajorCode serverEventMajorCode, ServerEventMinorCode serverEventMinorCode)
        {
            // Every base image is loaded into memory first, so the checks below make one server
            // query for all layers.
            var bis = new List<BaseImageInfo>();

            var pageProperties = new PageProperties();
            QueryPage<BaseImageInfo> queryPage;

            do
            {
                queryPage = adminApi.NextBIs(pageProperties);
                bis.AddRange(queryPage.Elements);
                // Paging continues from the default page index until the server reports no next
                // page.
                pageProperties.PageIndex++;
            }
            while (queryPage.NextPageAvailable);

            // Lazy query: it runs once for Any and again for Select, and each run scans the whole
            // list.
            var missedLayers = imageIdentifiers.Where(imageIdentifier => bis.Count(bi => IsSameLayer(imageIdentifier, bi)) == 0);

            if (missedLayers.Any())
            {
                // Messages use the form without the GUID, so a layer is identified only by ID and
                // version.
                var arrayOfErrorMessages = missedLayers.Select(layer => "Invalid layer: " + layer.ToStringNoGuid()).ToArray();
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(serverEventMajorCode, serverEventMinorCode, arrayOfErrorMessages));
            }
        }

        /// <summary>
        /// Determines whether [is same layer] [the specified image].
        /// </summary>
        public static bool IsSameLayer(ImageIdentifier image, BaseImageInfo bi)
        {
            // A layer matches on ID and version only; any GUID in the identifier is ignored.
            return ((bi.BiIdentifier.ID == image.ID) && (bi.BiIdentifier.Version.Equals(image.Version)));
        }

        /// <summary>
        /// Gets the volume by name.
        /// </summary>
        /// <param name="adminApi">The admin API.</param>
        /// <param name="volumeName">Volume name to get volume id for it.</param>
        /// <returns>The volumes corresponding to name.</returns>
        public static VolumeWithCvdCount GetVolumeByName(IAdminApi adminApi, string volumeName)
        {
            var pageProperties = new PageProperties
                {
                    PageSize = 1,
                    Filter = FilterExpressions.Or(new FilterDescription(ElementProperties.VOLUME_NAME, QueryFilterOperator.Eq, volumeName))
                };

            var queryPage = adminApi.NextVolumes(pageProperties);

            if (queryPage.Elements.Count == 0)
            {
                throw new SyntaxException(string.Format("Failed to find volume: '{0}'", volumeName));
            }

            return queryPage.Elements.Single();
        }


        /// <summary>
        /// Iterate over all pages
        /// </summary>
        public static IEnumerable<T> IterateOverPages<T>(Func<PageProperties, QueryPage<T>> call)
        {
            QueryPage<T> queryPage;
            // Paging starts at index 1 with 200 items per page; each page is fetched only as the
            // caller enumerates.
            var pageIndex = 1;
            do
            {
                var pageProperties = new PageProperties(null, null, pageIndex, 200);
                queryPage = call(pageProperties);
                foreach (T element in queryPage.Elements)
                {
                    yield return element;
                }

                pageIndex++;
            }
            while (queryPage.NextPageAvailable);
        }

        /// <summary>
        /// Iterates from the caller's starting page and advances PageIndex on the caller's object,
        /// which therefore ends past the last page.
        /// </summary>
        public static IEnumerable<T> IterateOverPages<T>(Func<PageProperties, QueryPage<T>> call, PageProperties pageProperties)
        {
            QueryPage<T> queryPage;
            do
            {
                queryPage = call(pageProperties);
                foreach (T element in queryPage.Elements)
                {
                    yield return element;
                }

                pageProperties.PageIndex++;
            }
            while (queryPage.NextPageAvailable);
        }
    }
}
