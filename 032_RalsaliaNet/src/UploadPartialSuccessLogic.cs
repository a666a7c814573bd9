using System;
using System.Xml.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;

namespace Ralsalia.Net
{
    /// <summary>
    /// Decides whether a file that failed with an I/O error is skipped instead of failing the
    /// upload. The rules come from the charter stored in the "doNotFailUploadRules" setting (the
    /// admin CLI's setDoNotFailUploadRules): each element under its root is a rule, whose
    /// "errorCode" attribute must equal the error and whose "path" attribute the failed path must
    /// end with (a missing or empty path matches every path). With no charter, which is the
    /// default, no failure counts as success.
    /// </summary>
    public class UploadPartialSuccessLogic : IUploadPartialSuccessLogic
    {
        public bool ShouldBeCountedAsSuccess(int ioErrorCode, string path)
        {
            string charter = ConfigEnvironment.GetConfigString(ConfigParameter.DoNotFailUploadRules, string.Empty);
            if (charter.Length == 0)
            {
                return false;
            }
            foreach (XElement rule in XElement.Parse(charter).Elements())
            {
                int ruleCode;
                if (int.TryParse((string)rule.Attribute("errorCode"), out ruleCode) && ruleCode == ioErrorCode &&
                    path.EndsWith(((string)rule.Attribute("path") ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
