/*
 * Node of a check-box tree. IsChecked is a nullable bool, so a node can hold a third state besides
 * checked and unchecked, and changes are announced through INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Management.ClientCommon.Controls
{
    public interface ICheckBoxTreeViewItem : INotifyPropertyChanged
    {
        void Initialize();

        List<ICheckBoxTreeViewItem> Children { get; }

        bool? IsChecked { get; set; }

        bool IsExpanded { get; set; }

        string Name { get; }

        object Tag { get; set; }
    }
}
