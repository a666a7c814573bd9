using System;
using System.Security.Cryptography;
using System.Text;

namespace Ralsalia.Server.Tools.ReportTemplateTools
{
    /// <summary>
    /// Helpers for report template files.
    /// </summary>
    public class ReportTemplateUtils
    {
        /// <summary>
        /// The MD5 hash of the query's UTF-8 text as a GUID: the same query always gives the same
        /// GUID.
        /// </summary>
        public Guid GetQueryUniqueGuid(string query)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(query)));
            }
        }
    }
}
