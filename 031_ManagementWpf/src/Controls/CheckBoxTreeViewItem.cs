using System.Collections.Generic;
using System.ComponentModel;
using Management.ClientCommon.Controls;
using System;

namespace Management.Wpf.Controls
{
    /// <summary>
    /// A class that represent a check box tree item, the tree item can have a Name, 
    /// it could be checked, unchecked or have on indeterminate state
    /// </summary>
    public class CheckBoxTreeViewItem : ICheckBoxTreeViewItem, INotifyPropertyChanged
    {
        private System.Nullable<bool> _isChecked = false;
        private CheckBoxTreeViewItem _parent;

        public CheckBoxTreeViewItem(String name)
        {
            Name = name;
            Children = new List<ICheckBoxTreeViewItem>();
        }

        /// <summary>
        /// Initializes the Tree view Node to hold correct link to its children
        /// </summary>
        public void Initialize()
        {
            // Must run after Children is filled, or child changes never reach this node. The cast
            // throws InvalidCastException for a child that is not a CheckBoxTreeViewItem.
            foreach (CheckBoxTreeViewItem kid  in Children)
            {
                kid._parent = this;
                kid.Initialize();
            }
        }

        /// <summary>
        ///RederState of the CheckBoxTreeViewItem
        /// </summary>
        public bool IsExpanded { get; set; }

        public List<ICheckBoxTreeViewItem> Children { get; private set; }

        public string Name { get; private set; }

        public object Tag { get; set; }

        /// <summary>
        /// Gets or sets the is checked.
        /// a null value means unterminate value
        /// </summary>
        /// <value>The is checked.</value>
        public Nullable<bool> IsChecked
        {
            get { return _isChecked; }
            set
            {
                SetIsChecked(value, true, true);
            }
        }

        void SetIsChecked(Nullable<bool> value, bool updateChildren, bool updateParent)
        {
            // Stops the recursion once a node already holds the value.
            if (value == _isChecked) return;
            _isChecked = value;

            // Null (indeterminate) is never pushed down. Children get updateParent false, so the
            // parent is not re-verified once per child.
            if (updateChildren && _isChecked.HasValue)
                Children.ForEach(c => ((CheckBoxTreeViewItem)c).SetIsChecked(_isChecked, true, false));

            if (updateParent && _parent != null)
                _parent.VerifyCheckState();

            // Raised after propagation, so descendants and ancestors notify before this node does.
            OnPropertyChanged("IsChecked");
        }

        void VerifyCheckState()
        {
            // An unchecked node is left unchanged by changes in its children.
            if (_isChecked == false) 
                return;

            // True only if every child is true, so no children gives true. Any false or null child
            // gives null, never false.
            var state = true;
            for (var i = 0; i < Children.Count; ++i)
            {
                state &= Children[i].IsChecked.HasValue && Children[i].IsChecked.Value;
            }
            SetIsChecked(state ? (Nullable<bool>)true : (Nullable<bool>)null, false, true);
        }

        private void OnPropertyChanged(String prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// An event to help react when IsChecked property has changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Nearest ancestor whose IsChecked is true, skipping indeterminate ones. Null at the root
        /// or if there is none.
        /// </summary>
        public ICheckBoxTreeViewItem CheckedAscendant
        {
            get
            {
                var tmp = _parent;
                while (tmp != null && !(tmp.IsChecked.HasValue && tmp.IsChecked.Value))
                {
                    tmp = tmp._parent;
                }
                return tmp;
            }
        }
    }
}
