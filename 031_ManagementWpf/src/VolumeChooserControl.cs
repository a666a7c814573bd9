using System;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Controls;

namespace Management.Wpf
{
    /// <summary>
    /// The list of storage volumes to choose one from; valid once one is selected.
    /// </summary>
    public class VolumeChooserControl : UserControl, IListSelectionControl
    {
        private readonly DataListMiniControl list = new DataListMiniControl();

        public VolumeChooserControl()
        {
            list.ListViewSelectionChanged += () =>
            {
                if (SelectionChanged != null)
                    SelectionChanged();
            };
            Content = list;
        }

        public event Action SelectionChanged;

        public bool IsValidState
        {
            get { return list.SelectedItemsCount() > 0; }
        }

        public IDataListContainerControl ContainerGridControl
        {
            get { return list; }
        }
    }
}
