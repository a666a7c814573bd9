using System;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Places a report property in the Excel export: what kind of element it is, its order, its
    /// label and cell styles, and the formatter for its value (see the ReportData constants).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ExcelPropertyAttribute : Attribute
    {
        public ExcelPropertyAttribute(ElementType elementType, int excelOrder, string label, string style, string formatter)
            : this(elementType, excelOrder, label, style, null, formatter)
        {
        }

        public ExcelPropertyAttribute(ElementType elementType, int excelOrder, string label, string style, string dataStyle, string formatter)
        {
            ElementType = elementType;
            ExcelOrder = excelOrder;
            Label = label;
            Style = style;
            DataStyle = dataStyle;
            Formatter = formatter;
        }

        public ElementType ElementType { get; private set; }

        public int ExcelOrder { get; private set; }

        public string Label { get; private set; }

        public string Style { get; private set; }

        public string DataStyle { get; private set; }

        public string Formatter { get; private set; }
    }
}
