/*
 * Narrows the simple device list to id, name, user name, client status and operation progress
 * columns, keeping the assigned-container query and the presenter of its base class.
 */
using System.Collections.Generic;
using Management.ClientCommon;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimpleProxyDeviceListView : SimpleDeviceListView
    {
        public SimpleProxyDeviceListView()
        {
            defaultColumns = new List<ColumnInfo>
            {
                new DeviceListView.IdColumn {Size = 80},
                new DeviceListView.NameColumn(true) {Size = 100},
                new DeviceListView.UserNameColumn(true) {Size = 180},
                new AssignedListView.ClientStatusColumn(true) {Size = 120},
                new AssignedListView.OperationProgressColumn(true) {Size = 150},
            };
        }

        /// <summary>
        /// Hides the base class's private list; the base constructor still builds its own list, but
        /// DefaultColumns here returns this one.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns;
        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }
    }
}
