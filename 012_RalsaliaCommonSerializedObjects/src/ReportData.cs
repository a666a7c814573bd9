using System.Runtime.Serialization;
using System;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// A simple exception info
    /// </summary>
    [Serializable]
    public class ExceptionInfo
    {
        /// <summary>
        /// Typename of the exception
        /// </summary>
        public string Type;

        /// <summary>
        /// exception message
        /// </summary>
        public string Message;
    }    
    /// <summary>
    /// abstarct class for all serialized report objects
    /// </summary>
    [Serializable]
    [KnownType(typeof(CEProgressResult))]
    [KnownType(typeof(OSMigrationResult))]
    [KnownType(typeof(DataProtectionResult))]
    [KnownType(typeof(CvdIntegrityReport))]
    public abstract class ReportData
    {
        /// <summary>
		/// The Excel report header cell style.
		/// </summary>
		public const string HeaderStyle = "Header";

	    /// <summary>
	    /// The Excel report parameter header cell style.
	    /// </summary>
	    public const string ParameterHeaderStyle = "ParameterHeader";

	    /// <summary>
	    /// The Excel report column header cell style.
	    /// </summary>
	    public const string ColumnHeaderStyle = "ColumnHeader";

		/// <summary>
		/// The Excel report data text cell style.
		/// </summary>
		public const string TableDataTextStyle = "TableDataText";

	    /// <summary>
	    /// Excel datetime formatter
	    /// </summary>
	    public const string DatetimeFormatter = "Datetime";

	    /// <summary>
	    /// Excel Space Seperate formatter
	    /// </summary>
	    public const string SpaceSeperateFormatter = "SpaceSeperate";

	    /// <summary>
	    /// Excel Byte size formatter.
	    /// </summary>
	    public const string ByteFormatter = "FromByte";
		
		/// <summary>
		/// Excel Day from seconds formatter.
		/// </summary>
	    public const string DayFromSecondsFormatter = "DaysFromSeconds";

        /// <summary>
        /// Excel report type literal formatter.
        /// </summary>
        public const string ReportTypeLiteralFormatter = "ReportTypeLiteral";

        /// <summary>
        /// Time frame property.
        /// </summary>
        public const string TimeFrameProperty = "TimeFrame";

        /// <summary>
        /// Statistics property.
        /// </summary>
        public const string StatisticProperty = "Statistics";

        /// <summary>
        /// Resolution property.
        /// </summary>
        public const string ResolutionProperty = "Resolution";

        /// <summary>
        /// CVD integrity label property.
        /// </summary>
        public const string WebCvdIntegrityLabelProperty = "Label";

        /// <summary>
        /// Gets the Excel report type this report data corresponds to.
        /// </summary>
        /// <returns>the report type.</returns>
        public abstract ReportType GetReportType();

        /// <summary>
        /// Gets the Excel report name.
        /// </summary>
        /// <returns>the report name.</returns>
        public abstract string GetReportName();
    }
}
