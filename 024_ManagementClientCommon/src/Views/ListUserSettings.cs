/*
 * Serializable list-view settings: server, view type, page properties, node item id and columns;
 * RefreshObjects calls Refresh on each stored column in order.
 */
using System;
using System.Collections.Generic;

namespace Management.ClientCommon.Views
{
    [Serializable]
    public class ListUserSettings
    {
        private IList<ColumnInfo> columns = new List<ColumnInfo>();

        public string ServerIP { get; set; }
        public Type ViewType { get; set; }
        public ConsolePageProperties PageProperties { get; set; }

        public int NodeItemId { get; set; }

        public void RefreshObjects()
        {
            foreach (ColumnInfo column in columns)
            {
                column.Refresh();
            }
        }
        public IList<ColumnInfo> Columns
        {
            get { return columns; }
            // The setter replaces the whole list; after assigning null, RefreshObjects throws
            // NullReferenceException.
            set { columns = value; }
        }
    }
}
