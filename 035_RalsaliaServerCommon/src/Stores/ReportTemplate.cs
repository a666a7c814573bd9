using System;
using System.Text;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// A system report defined by a SQL query, kept as an XML file in the report templates
    /// folder. The query is stored Base64-encoded (UTF-8), so any text survives the XML file.
    /// </summary>
    [Serializable]
    public class ReportTemplate
    {
        public ReportTemplate()
        {
            Name = string.Empty;
            Description = string.Empty;
        }

        public ReportTemplate(Guid reportGuid, string name, string description, string sqlQuery)
        {
            ReportGuid = reportGuid;
            Name = name;
            Description = description;
            SqlQuery = sqlQuery;
        }

        public Guid ReportGuid { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string SqlQuery { get; set; }

        /// <summary>
        /// Replaces the query text by its Base64 form, as the template file keeps it.
        /// </summary>
        public void EncodeQuery()
        {
            SqlQuery = Convert.ToBase64String(Encoding.UTF8.GetBytes(SqlQuery ?? string.Empty));
        }
    }
}
