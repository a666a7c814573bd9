using System;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;

namespace Ralsalia.Net
{
    /// <summary>
    /// Decides whether a file that failed with an I/O error is skipped instead of failing the
    /// upload. The rules come from "uploadPartialSuccessRules": entries "code:suffix" separated by
    /// ';', where the path must end with the suffix (an empty suffix matches every path). With no
    /// rules, which is the default, no failure counts as success.
    /// </summary>
    public class UploadPartialSuccessLogic : IUploadPartialSuccessLogic
    {
        public bool ShouldBeCountedAsSuccess(int ioErrorCode, string path)
        {
            string rules = ConfigEnvironment.GetConfigString("uploadPartialSuccessRules", string.Empty);
            foreach (string rule in rules.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = rule.IndexOf(':');
                string code = separator < 0 ? rule : rule.Substring(0, separator);
                string suffix = separator < 0 ? string.Empty : rule.Substring(separator + 1);
                int ruleCode;
                if (int.TryParse(code.Trim(), out ruleCode) && ruleCode == ioErrorCode &&
                    path.EndsWith(suffix.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
