using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.SystemTemplate
{
    /// <summary>
    /// Runs the SQL query of a report template (kept Base64-encoded in the template) on the
    /// management database and writes its rows as a system template report (XML): one list of
    /// column name and value pairs a row, in the query's column order.
    /// </summary>
    public class SystemTemplateReporter : IReporter
    {
        private readonly IServerCommonEnvironment environment;
        private readonly string reportName;
        private readonly string user;
        private readonly Guid templateGuid;
        private readonly string creationDate;

        public SystemTemplateReporter(IServerCommonEnvironment environment, string reportName, string user, Guid templateGuid, string creationDate)
        {
            this.environment = environment;
            this.reportName = reportName;
            this.user = user;
            this.templateGuid = templateGuid;
            this.creationDate = creationDate;
        }

        private ReportTemplate GetTemplate()
        {
            ReportTemplate template = environment.GetTemplateReportStore().GetTemplateReport(templateGuid);
            if (template == null)
            {
                throw new InvalidOperationException(string.Format("No report template {0}", templateGuid));
            }
            return template;
        }

        /// <summary>
        /// The report shows the name of the template it ran.
        /// </summary>
        public string GetReportParamDetails()
        {
            return GetTemplate().Name;
        }

        public void CreateReport(Stream fileStream, IQueueStatus queueStatus)
        {
            string query = Encoding.UTF8.GetString(Convert.FromBase64String(GetTemplate().SqlQuery));
            var report = new SystemTemplateReport { ReportName = reportName, Username = user, Created = creationDate };
            environment.Storage.RunQuery(session => ReadRows(session, query, report.SqlQueryResult));
            // The rows are written as nested lists: XmlSerializer cannot write a list of lists as
            // the flat elements the member's XmlElement asks for.
            var overrides = new XmlAttributeOverrides();
            overrides.Add(typeof(SystemTemplateReport), "SqlQueryResult", new XmlAttributes());
            new XmlSerializer(typeof(SystemTemplateReport), overrides).Serialize(fileStream, report);
            fileStream.Flush();
        }

        private static bool ReadRows(ISession session, string query, List<List<XmlableKeyValuePair<string, object>>> rows)
        {
            using (System.Data.Common.DbCommand command = session.Connection.CreateCommand())
            {
                session.Transaction.Enlist(command);
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new List<XmlableKeyValuePair<string, object>>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object value = reader.GetValue(i);
                            row.Add(new XmlableKeyValuePair<string, object>(reader.GetName(i), value is DBNull ? null : value));
                        }
                        rows.Add(row);
                    }
                }
            }
            return true;
        }
    }
}
