/*
 * Contract for a report server. It reads and deploys server settings, browses catalog items,
 * creates, updates, deletes and generates reports, and upgrades report definitions. GenerateReport
 * returns a Stream in the requested format, while ValidateReportGeneration returns a string for a
 * report path, parameters and format. GetReportValidator hands out the IReportValidation that
 * checks server settings.
 */
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.ReportCommon;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IReportManager
    {
        IReportValidation GetReportValidator();

        ReportingParameter[] GetReportParameters(string path);

        ReportServerInfo GetReportServerInfo();

        void DeployReportServer(ReportServerInfo info);

        void UpdateReportServerInfo(ReportServerInfo info);

        CatalogItem[] ListChildren(string item, bool recursive);

        ReportingCatalogItem[] ListByType(string item, ItemTypeEnum type, bool recursive, bool isPackagedReport);

        ReportingCatalogItem[] ListReportsInSpecifiedFolder(string name, bool[] typeFileters);

        ReportingCatalogItem CreateCustomReport(string report, string description, byte[] definition);

        Stream GenerateReport(string reportPath, string sessionId, string format, string devInfo);

        string ValidateReportGeneration(string reportPath, ParameterValue[] parameters, string format);

        ReportingCatalogItem UpdateReport(string reportPath, string name, string description, byte[] definition);

        void DeleteItems(IList<string> reports);

        IList<string> AutoUpgradeRdl();
    }
}
