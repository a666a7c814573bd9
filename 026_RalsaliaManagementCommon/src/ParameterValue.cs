using System;

namespace Ralsalia.Management.ReportCommon
{
    /// <summary>
    /// A value given to a named parameter of a report, sent when report generation is validated.
    /// </summary>
    [Serializable]
    public class ParameterValue
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
