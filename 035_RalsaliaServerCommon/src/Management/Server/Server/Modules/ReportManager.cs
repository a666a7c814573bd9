using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.ReportCommon;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// The reports kept on the reporting server (SQL Server Reporting Services) the configuration
    /// names ("reportServerUrl"): deploying it makes the product's folder with its data source (the
    /// management database) and the packaged reports shipped beside the program (Reports\*.rdl);
    /// administrators' own reports go to its Custom folder. Listing, rendering and editing go to
    /// the server's catalog service.
    /// </summary>
    public class ReportManager : IReportManager
    {
        public const string RootFolder = "Mirage";
        public const string CustomFolder = "Custom";
        public const string DataSourceName = "MirageDataSource";
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ReportManager));

        private readonly IStorage storage;
        private readonly IManagementStorageOperations managementStorageOperations;
        private readonly IReportValidation reportValidation;
        private readonly Func<string, ReportServerClient> clientFor;
        private readonly string packagedReportsFolder;

        public ReportManager(IStorage storage, IManagementStorageOperations managementStorageOperations, IReportValidation reportValidation)
            : this(storage, managementStorageOperations, reportValidation, url => new ReportServerClient(url),
                   Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports"))
        {
        }

        public ReportManager(IStorage storage, IManagementStorageOperations managementStorageOperations, IReportValidation reportValidation,
                             Func<string, ReportServerClient> clientFor, string packagedReportsFolder)
        {
            this.storage = storage;
            this.managementStorageOperations = managementStorageOperations;
            this.reportValidation = reportValidation;
            this.clientFor = clientFor;
            this.packagedReportsFolder = packagedReportsFolder;
        }

        private static string RootPath
        {
            get { return "/" + RootFolder; }
        }

        private static string CustomPath
        {
            get { return RootPath + "/" + CustomFolder; }
        }

        private static FaultException<ManagementServerFaultCode> Fault(ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, Exception ex, params string[] parameters)
        {
            return new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode, minorCode, parameters, EventSeverity.Warning, ex));
        }

        /// <summary>
        /// The configured server; without one, every reporting call fails as not configured.
        /// </summary>
        private ReportServerClient Client(ServerEventMajorCode majorCode)
        {
            ReportServerInfo info = GetReportServerInfo();
            if (string.IsNullOrEmpty(info.ServerUrl))
            {
                throw Fault(majorCode, ServerEventMinorCode.NO_REPORT_SERVER_CONFIG, null);
            }
            return clientFor(info.ServerUrl);
        }

        private T Call<T>(ServerEventMajorCode majorCode, Func<ReportServerClient, T> call)
        {
            ReportServerClient client = Client(majorCode);
            try
            {
                return call(client);
            }
            catch (Exception ex)
            {
                if (ex is FaultException)
                {
                    throw;
                }
                logger.Warn("Reporting server call failed", ex);
                throw Fault(majorCode, ServerEventMinorCode.REPORT_SERVER_EXECUTION_ERROR, ex, ex.Message);
            }
        }

        public IReportValidation GetReportValidator()
        {
            return reportValidation;
        }

        public ReportingParameter[] GetReportParameters(string path)
        {
            return Call(ServerEventMajorCode.REPORT_SERVER_EXECUTION_FAILED, c => c.GetReportParameters(path));
        }

        /// <summary>
        /// The configured URL, and the one a reporting server of this machine would have.
        /// </summary>
        public ReportServerInfo GetReportServerInfo()
        {
            string url = storage.RunQuery(s => managementStorageOperations.GetConfigParam(s, ConfigParameter.ReportServerURL));
            return new ReportServerInfo { ServerUrl = url, DefaultUrl = "http://" + Environment.MachineName + "/ReportServer" };
        }

        public void DeployReportServer(ReportServerInfo info)
        {
            IList<ValidationProblem> problems = reportValidation.ValidateReportServer(info);
            if (problems.Any(p => p.Blocking))
            {
                throw Fault(ServerEventMajorCode.REPORT_SERVER_DEPLOY_FAILED, ServerEventMinorCode.INVALID_REPORT_SERVER_URL, null, info == null ? string.Empty : info.ServerUrl);
            }
            ReportServerClient client = clientFor(info.ServerUrl);
            try
            {
                IList<CatalogItem> top = client.ListChildren("/", false);
                if (top.All(i => i.Name != RootFolder))
                {
                    client.CreateFolder(RootFolder, "/");
                }
                if (client.ListChildren(RootPath, false).All(i => i.Name != CustomFolder))
                {
                    client.CreateFolder(CustomFolder, RootPath);
                }
                client.CreateDataSource(DataSourceName, RootPath, Database.ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(
                    ConfigEnvironment.GetConfigString(ConfigParameter.DatabaseServer), ConfigEnvironment.GetConfigString(ConfigParameter.DatabaseServerCatalog)));
                IList<CatalogItem> deployed = client.ListChildren(RootPath, false);
                foreach (string rdl in PackagedReports())
                {
                    string name = Path.GetFileNameWithoutExtension(rdl);
                    if (deployed.All(i => i.Name != name))
                    {
                        client.CreateReport(name, RootPath, File.ReadAllBytes(rdl), null);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to deploy the reporting server " + info.ServerUrl, ex);
                throw Fault(ServerEventMajorCode.REPORT_SERVER_DEPLOY_FAILED, ServerEventMinorCode.REPORT_SERVER_EXECUTION_ERROR, ex, ex.Message);
            }
        }

        private IEnumerable<string> PackagedReports()
        {
            return Directory.Exists(packagedReportsFolder) ? Directory.GetFiles(packagedReportsFolder, "*.rdl") : new string[0];
        }

        public void UpdateReportServerInfo(ReportServerInfo info)
        {
            storage.RunUpdate(s => managementStorageOperations.SetConfigParam(s, ConfigParameter.ReportServerURL, info.ServerUrl));
        }

        public CatalogItem[] ListChildren(string item, bool recursive)
        {
            return Call(ServerEventMajorCode.REPORT_SERVER_LIST_FAILED, c => c.ListChildren(item, recursive).ToArray());
        }

        /// <summary>
        /// A packaged report is one of the product's folder itself, not of the Custom folder.
        /// </summary>
        public ReportingCatalogItem[] ListByType(string item, ItemTypeEnum type, bool recursive, bool isPackagedReport)
        {
            return ListChildren(item, recursive).Where(i => i.Type == type).Select(ToReportingItem)
                                                .Where(i => i.IsPackagedReport == isPackagedReport).ToArray();
        }

        /// <summary>
        /// The items of the product's folders whose name holds the search text; the filter, when
        /// given, tells by item type (its index) which types to list.
        /// </summary>
        public ReportingCatalogItem[] ListReportsInSpecifiedFolder(string name, bool[] typeFileters)
        {
            return ListChildren(RootPath, true)
                .Where(i => string.IsNullOrEmpty(name) || i.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(i => typeFileters == null || ((int)i.Type < typeFileters.Length && typeFileters[(int)i.Type]))
                .Select(ToReportingItem).ToArray();
        }

        private static ReportingCatalogItem ToReportingItem(CatalogItem item)
        {
            return new ReportingCatalogItem(item.Name, item.Path)
                {
                    Id = item.ID,
                    Description = item.Description,
                    DisplayName = item.Name,
                    CreatedBy = item.CreatedBy,
                    ModifiedBy = item.ModifiedBy,
                    ModifiedDate = item.ModifiedDate,
                    IsPackagedReport = item.Path != null && item.Path.StartsWith(RootPath + "/") && !item.Path.StartsWith(CustomPath + "/")
                };
        }

        public ReportingCatalogItem CreateCustomReport(string report, string description, byte[] definition)
        {
            return Call(ServerEventMajorCode.REPORT_SERVER_IMPORTREPORT_FAILED, c =>
                {
                    c.CreateReport(report, CustomPath, definition, description);
                    return new ReportingCatalogItem(report, CustomPath + "/" + report) { Description = description, DisplayName = report };
                });
        }

        public Stream GenerateReport(string reportPath, string sessionId, string format, string devInfo)
        {
            return Call(ServerEventMajorCode.REPORT_SERVER_GENERATE_FAILED, c => c.Render(reportPath, sessionId, format, devInfo));
        }

        /// <summary>
        /// Empty when the report can be generated; otherwise one line for each missing value and for
        /// an unknown format.
        /// </summary>
        public string ValidateReportGeneration(string reportPath, ParameterValue[] parameters, string format)
        {
            var errors = new List<string>();
            if (!new[] { "PDF", "EXCEL", "WORD", "CSV", "XML", "HTML4.0", "MHTML", "IMAGE" }.Contains((format ?? string.Empty).ToUpperInvariant()))
            {
                errors.Add("Unknown report format: " + format);
            }
            IEnumerable<string> given = (parameters ?? new ParameterValue[0]).Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => p.Name);
            foreach (ReportingParameter parameter in GetReportParameters(reportPath))
            {
                bool hasDefault = parameter.DefaultValues != null && parameter.DefaultValues.Length > 0;
                if (!parameter.Nullable && !parameter.AllowBlank && !hasDefault && !given.Contains(parameter.Name))
                {
                    errors.Add("Missing value for parameter " + parameter.Name);
                }
            }
            return string.Join(Environment.NewLine, errors.ToArray());
        }

        public ReportingCatalogItem UpdateReport(string reportPath, string name, string description, byte[] definition)
        {
            return Call(ServerEventMajorCode.REPORT_SERVER_UPDATEREPORT_FAILED, c =>
                {
                    if (definition != null)
                    {
                        c.SetReportDefinition(reportPath, definition);
                    }
                    c.SetDescription(reportPath, description);
                    string path = reportPath;
                    string currentName = reportPath.Substring(reportPath.LastIndexOf('/') + 1);
                    if (!string.IsNullOrEmpty(name) && name != currentName)
                    {
                        path = reportPath.Substring(0, reportPath.LastIndexOf('/') + 1) + name;
                        c.MoveItem(reportPath, path);
                    }
                    return new ReportingCatalogItem(name ?? currentName, path) { Description = description, DisplayName = name ?? currentName };
                });
        }

        public void DeleteItems(IList<string> reports)
        {
            Call(ServerEventMajorCode.REPORT_SERVER_DELREPORT_FAILED, c =>
                {
                    foreach (string report in reports)
                    {
                        c.DeleteItem(report);
                    }
                    return 0;
                });
        }

        /// <summary>
        /// The packaged reports whose shipped definition differs from the one deployed get the
        /// shipped one; their names are returned. Nothing is done while no server is configured.
        /// </summary>
        public IList<string> AutoUpgradeRdl()
        {
            var upgraded = new List<string>();
            if (string.IsNullOrEmpty(GetReportServerInfo().ServerUrl) || !PackagedReports().Any())
            {
                return upgraded;
            }
            Call(ServerEventMajorCode.REPORT_SERVER_AUTO_DEPLOY_RDL_FAILED, c =>
                {
                    IList<CatalogItem> deployed = c.ListChildren(RootPath, false);
                    foreach (string rdl in PackagedReports())
                    {
                        string name = Path.GetFileNameWithoutExtension(rdl);
                        byte[] shipped = File.ReadAllBytes(rdl);
                        if (deployed.Any(i => i.Name == name && i.Type == ItemTypeEnum.Report) && !c.GetReportDefinition(RootPath + "/" + name).SequenceEqual(shipped))
                        {
                            c.SetReportDefinition(RootPath + "/" + name, shipped);
                            upgraded.Add(name);
                        }
                    }
                    return 0;
                });
            return upgraded;
        }
    }
}
