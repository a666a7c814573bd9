using System;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Groups report properties in the Excel export under one label and style, in the given order.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ExcelGroupsAttribute : Attribute
    {
        public ExcelGroupsAttribute(int order, string label, string style, params string[] properties)
        {
            Order = order;
            Label = label;
            Style = style;
            Properties = properties;
        }

        public int Order { get; private set; }

        public string Label { get; private set; }

        public string Style { get; private set; }

        public string[] Properties { get; private set; }
    }
}
