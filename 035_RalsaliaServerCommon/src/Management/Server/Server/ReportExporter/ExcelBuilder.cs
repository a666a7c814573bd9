using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.ReportExporter
{
    /// <summary>
    /// Writes a report object into a worksheet as its Excel attributes lay it out: the groups of
    /// the report's type in order, each under its label, with plain properties as label and value
    /// rows and list tables as a header row and one row per item. Entries that are no property of
    /// the report are handed to the plugin registered under their name.
    /// </summary>
    public class ExcelBuilder
    {
        private readonly IDictionary<string, Formatter> formatters = new Dictionary<string, Formatter>();
        private readonly IDictionary<string, Action<ExcelStyle>> styles = new Dictionary<string, Action<ExcelStyle>>();
        private readonly IDictionary<string, PluginHandler> plugins = new Dictionary<string, PluginHandler>();

        public void AddFormatter(string name, FormatterGenerator generator, params string[] param)
        {
            formatters[name] = generator(param);
        }

        public void AddStyle(string name, Action<ExcelStyle> style)
        {
            styles[name] = style;
        }

        public void AddPlugin(string entry, PluginHandler handler)
        {
            plugins[entry] = handler;
        }

        public object Format(object value, string formatter)
        {
            Formatter format;
            if (value == null || formatter == null || !formatters.TryGetValue(formatter, out format))
            {
                return value;
            }
            return format(value);
        }

        public void BuildData(ExcelWorksheet worksheet, object data)
        {
            var type = data.GetType();
            var groups = type.GetCustomAttributes(typeof(ExcelGroupsAttribute), true).Cast<ExcelGroupsAttribute>().OrderBy(x => x.Order).ToList();
            if (groups.Count == 0)
            {
                var properties = Attributed(type).Select(x => x.Key.Name).ToArray();
                groups.Add(new ExcelGroupsAttribute(0, null, null, properties));
            }

            var row = 1;
            foreach (var group in groups)
            {
                if (group.Label != null)
                {
                    Write(worksheet, row++, 1, group.Label, group.Style);
                }
                foreach (var entry in group.Properties)
                {
                    row = WriteEntry(worksheet, row, type, entry, data);
                }
                row++;
            }
        }

        private int WriteEntry(ExcelWorksheet worksheet, int row, Type type, string entry, object data)
        {
            var property = type.GetProperty(entry);
            var attribute = property == null ? null : Attribute(property);
            if (attribute == null)
            {
                PluginHandler plugin;
                return plugins.TryGetValue(entry, out plugin) ? WriteFrame(worksheet, row, plugin(type, entry, data)) : row;
            }

            var value = property.GetValue(data, null);
            switch (attribute.ElementType)
            {
                case ElementType.ListTable:
                    return WriteTable(worksheet, row, attribute, value as IEnumerable);
                case ElementType.ListElements:
                    if (value is IEnumerable)
                    {
                        foreach (var item in (IEnumerable)value)
                        {
                            row = Attributed(item.GetType()).Aggregate(row, (r, x) => WriteProperty(worksheet, r, x.Value, x.Key.GetValue(item, null)));
                        }
                    }
                    return row;
                default:
                    return WriteProperty(worksheet, row, attribute, value);
            }
        }

        private int WriteProperty(ExcelWorksheet worksheet, int row, ExcelPropertyAttribute attribute, object value)
        {
            Write(worksheet, row, 1, attribute.Label, attribute.Style);
            Write(worksheet, row, 2, Format(value, attribute.Formatter), attribute.DataStyle);
            return row + 1;
        }

        private int WriteTable(ExcelWorksheet worksheet, int row, ExcelPropertyAttribute attribute, IEnumerable items)
        {
            Write(worksheet, row++, 1, attribute.Label, attribute.Style);
            var list = items == null ? new List<object>() : items.Cast<object>().ToList();
            if (list.Count == 0)
            {
                return row;
            }

            var columns = Attributed(list[0].GetType()).ToList();
            for (var c = 0; c < columns.Count; c++)
            {
                Write(worksheet, row, c + 1, columns[c].Value.Label, columns[c].Value.Style);
            }
            row++;

            foreach (var item in list)
            {
                for (var c = 0; c < columns.Count; c++)
                {
                    Write(worksheet, row, c + 1, Format(columns[c].Key.GetValue(item, null), columns[c].Value.Formatter), columns[c].Value.DataStyle);
                }
                row++;
            }
            return row;
        }

        private int WriteFrame(ExcelWorksheet worksheet, int row, Frame frame)
        {
            if (frame == null)
            {
                return row;
            }
            foreach (var cells in frame.Rows)
            {
                for (var c = 0; c < cells.Length; c++)
                {
                    Write(worksheet, row, c + 1, cells[c], c == 0 ? frame.LabelStyle : null);
                    worksheet.Cells[row, c + 1].Style.HorizontalAlignment = Align(frame.Align);
                }
                row++;
            }
            return row;
        }

        private void Write(ExcelWorksheet worksheet, int row, int column, object value, string style)
        {
            var cell = worksheet.Cells[row, column];
            cell.Value = value;
            Action<ExcelStyle> apply;
            if (style != null && styles.TryGetValue(style, out apply))
            {
                apply(cell.Style);
            }
        }

        private static ExcelHorizontalAlignment Align(HorizontalAlign align)
        {
            return align == HorizontalAlign.Center ? ExcelHorizontalAlignment.Center :
                   align == HorizontalAlign.Right ? ExcelHorizontalAlignment.Right : ExcelHorizontalAlignment.Left;
        }

        private static ExcelPropertyAttribute Attribute(PropertyInfo property)
        {
            return (ExcelPropertyAttribute)property.GetCustomAttributes(typeof(ExcelPropertyAttribute), true).FirstOrDefault();
        }

        /// <summary>
        /// The type's properties that carry an Excel attribute, in their Excel order.
        /// </summary>
        private static IEnumerable<KeyValuePair<PropertyInfo, ExcelPropertyAttribute>> Attributed(Type type)
        {
            return type.GetProperties()
                       .Select(x => new KeyValuePair<PropertyInfo, ExcelPropertyAttribute>(x, Attribute(x)))
                       .Where(x => x.Value != null)
                       .OrderBy(x => x.Value.ExcelOrder);
        }
    }
}
