/*
 * Wraps a report server behind one disposable object. It browses the catalog, creates and deletes
 * folders, data sources, resources and reports, renders a report to a stream, and exposes or
 * replaces the underlying ReportingService2005Proxy. Because it is IDisposable, whoever obtains
 * it, for example through IReportServiceProvider, should dispose of it when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ReportCommon;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public interface IReportService : IDisposable
    {
        ReportingParameter[] GetReportParameters(String path);
        CatalogItem[] ListChildren(String item, Boolean recursive);
        List<ReportingCatalogItem> ListByType(String item, ItemTypeEnum type, Boolean recursive, bool? isPackagedReport, string filter);
        bool IsRootDirExist();
        bool IsServiceAvailable();
        ReportingCatalogItem GetReportingCatalogItem(string reportName);
        ReportingCatalogItem[] ListReportsInSpecifiedFolder(string filter, bool? isPackagedReport);
        /// <summary>
        /// The two UpdateReport overloads differ in metadata: this one takes a name and a
        /// description, the later one a Property array; both take the new definition bytes.
        /// </summary>
        ReportingCatalogItem UpdateReport(string reportPath, string name, string description, byte[] definition);
        /// <summary>
        /// Returns the rendered output as a Stream and hands back extension, encoding, MIME type,
        /// warnings and stream IDs through out parameters. Callers must supply all five variables
        /// even when they need only the stream.
        /// </summary>
        Stream GenerateReport(string reportPath, string sessionId, string format, string devInfo, out string extension, out string encoding, out string mimeType, 
            out Warning[] warnings, out string[] streamIDs);
        string ValidateReportGeneration(string reportPath, ParameterValue[] parameters, string format);
        void CreateFolder(String folder, String parent, Property[] properties);
        void DeleteItem(String item);
        void CreateDataSource(string dataSource, string parent, bool overwrite, DataSourceDefinition definition, Property[] properties);
        void SetItemDataSources(string itemPath, DataSource[] dataSources);
        void SetDataSourceContents(string dataSource, DataSourceDefinition definition);
        void CreateResource(string resource, string parent, bool overwrite, byte[] contents, string mimeType, Property[] properties);
        ReportingCatalogItem CreateReport(string report, string parent, bool overwrite, byte[] definition,
            Property[] properties, bool isBuildinReport);
        ReportingCatalogItem UpdateReport(string report, Property[] properties, byte[] definition);
        string GetReportVersion(string report);
        bool CheckDataSourceInstalled();
        /// <summary>
        /// The getter and setter together let callers read or swap the proxy this service talks
        /// through.
        /// </summary>
        ReportingService2005Proxy GetReportingService();
        void SetReportingService(ReportingService2005Proxy proxy);
    }
}
