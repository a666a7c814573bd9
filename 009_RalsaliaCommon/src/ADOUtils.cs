/*
 * Builds a DataTable from a typed list. It makes one column per property that TypeDescriptor
 * reports for T, and types a Nullable<X> property's column as its underlying X. It then adds one
 * row per item, reading the properties in the same order as the columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace Ralsalia.Common
{
    public static class ADOUtils
    {
        public static DataTable ConvertToDataTable<T>(IList<T> list)
        {
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(typeof(T));
            DataTable table = new DataTable();

            for (int i = 0; i < properties.Count; i++)
            {
                PropertyDescriptor property = properties[i];
                Type propType = property.PropertyType;
                //nullable types
                if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(Nullable<>))
                    table.Columns.Add(property.Name, Nullable.GetUnderlyingType(propType));
                else
                    table.Columns.Add(property.Name, propType);
            }

            object[] values = new object[properties.Count];
            // Column i and properties[i] share an index because both loops walk the same
            // collection. An empty list gives a table with columns but no rows.
            foreach (T item in list)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = properties[i].GetValue(item);
                }
                table.Rows.Add(values);
            }
            return table;
        }
    }
}
