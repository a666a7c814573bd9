using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    /// <summary>
    /// The filter rows of a data list: each row picks a column, and that column's filter control
    /// handler gives the operator and value controls; Apply writes the rows into the view's
    /// FiltersControlRows.
    /// </summary>
    public class EditFiltersControl : UserControl, IEditFiltersControl
    {
        private readonly StackPanel rowsPanel = new StackPanel();
        private readonly List<Row> rows = new List<Row>();
        private FiltersControlRows filter;
        private IDisplayEnum<int> filterFields;

        private class Row
        {
            public Grid Grid;
            public ComboBox FieldCombo;
            public IFilterControlHandler Handler;
            public ElementProperties Field;
        }

        public EditFiltersControl()
        {
            var addButton = new Button { Content = "+", MinWidth = 25, Margin = new Thickness(0, 0, 4, 0) };
            var applyButton = new Button { Content = "Apply", MinWidth = 60 };
            addButton.Click += (s, e) => AddRow(null);
            applyButton.Click += (s, e) => ApplyFilters(true);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            buttons.Children.Add(addButton);
            buttons.Children.Add(applyButton);
            var panel = new StackPanel();
            panel.Children.Add(rowsPanel);
            panel.Children.Add(buttons);
            Content = panel;
        }

        public event Action<bool> FiltersChanged;

        public event Action<ElementProperties, FilterDescription, object> RefreshFilterControlData;

        public void Init(FiltersControlRows filter, IDisplayEnum<int> filterFields)
        {
            this.filter = filter;
            this.filterFields = filterFields;
            Rebuild();
        }

        public bool IsFiltered
        {
            get { return filter != null && filter.RowDescriptions.Count > 0; }
        }

        /// <summary>
        /// Shows the rows that the view's filter holds now.
        /// </summary>
        public void Rebuild()
        {
            rows.Clear();
            rowsPanel.Children.Clear();
            if (filter == null)
                return;
            foreach (var row in filter.RowDescriptions.ToList())
                AddRow(row.FilterDescription);
        }

        public void ClearFilters()
        {
            rows.Clear();
            rowsPanel.Children.Clear();
            if (filter != null)
                filter.RowDescriptions.Clear();
        }

        /// <summary>
        /// Writes every row with a column into the filter; false, and the filter unchanged, when a
        /// row's value does not parse. With rebuildView the view is told to filter again.
        /// </summary>
        public bool ApplyFilters(bool rebuildView)
        {
            var descriptions = new List<FilterDescriptionOrFilterExpression>();
            foreach (var row in rows.Where(r => r.Handler != null))
            {
                if (row.Handler.Operator == null || row.Handler.Value == null)
                    return false;
                descriptions.Add(row.Handler.Filter);
            }
            if (filter != null)
            {
                filter.RowDescriptions.Clear();
                foreach (var description in descriptions)
                    filter.RowDescriptions.Add(description);
            }
            if (rebuildView && FiltersChanged != null)
                FiltersChanged(IsFiltered);
            return true;
        }

        /// <summary>
        /// Hands the data that the view fetched for a row (sender: its handler) to that row.
        /// </summary>
        public void SetData(ElementProperties field, FilterDescription fd, object data, object sender)
        {
            var handler = sender as IFilterControlHandler;
            if (handler == null)
                return;
            handler.Data = data;
            if (fd != null && fd.Value != null)
                handler.Value = fd.Value;
        }

        private void AddRow(FilterDescription description)
        {
            var row = new Row { Grid = new Grid { Margin = new Thickness(0, 1, 0, 1) }, FieldCombo = new ComboBox { MinWidth = 150 } };
            foreach (var width in new[] { 160, 120, 200, 30 })
                row.Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            if (filterFields != null)
            {
                foreach (int code in filterFields.Values)
                {
                    filterFields.CodeValue = code;
                    row.FieldCombo.Items.Add(new ComboBoxItem { Content = filterFields.DisplayStringValue, Tag = code });
                }
            }
            var removeButton = new Button { Content = "x" };
            removeButton.Click += (s, e) =>
            {
                rows.Remove(row);
                rowsPanel.Children.Remove(row.Grid);
            };
            Grid.SetColumn(removeButton, 3);
            row.Grid.Children.Add(row.FieldCombo);
            row.Grid.Children.Add(removeButton);
            rows.Add(row);
            rowsPanel.Children.Add(row.Grid);

            row.FieldCombo.SelectionChanged += (s, e) =>
            {
                var item = row.FieldCombo.SelectedItem as ComboBoxItem;
                if (item != null)
                    SetField(row, (ElementProperties)(int)item.Tag, null);
            };
            if (description != null)
            {
                var item = row.FieldCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag == description.Field);
                if (item != null)
                {
                    SetField(row, (ElementProperties)description.Field, description);
                    row.FieldCombo.SelectedItem = item;
                }
            }
        }

        private void SetField(Row row, ElementProperties field, FilterDescription description)
        {
            if (row.Handler != null && row.Field == field)
                return;
            if (row.Handler != null)
            {
                row.Grid.Children.Remove(row.Handler.OperatorControl);
                row.Grid.Children.Remove(row.Handler.InputControl);
            }
            row.Field = field;
            row.Handler = FilterControlHandlerFactory.GetHandler(field);
            Grid.SetColumn(row.Handler.OperatorControl, 1);
            Grid.SetColumn(row.Handler.InputControl, 2);
            row.Grid.Children.Add(row.Handler.OperatorControl);
            row.Grid.Children.Add(row.Handler.InputControl);
            row.Handler.OperatorControlSelectionChanged += (op, input, grid) => ShowInput(row, input);

            var operatorCombo = row.Handler.OperatorControl as ComboBox;
            if (description != null && description.Operator != null)
                row.Handler.Operator = description.Operator;
            if (operatorCombo != null && operatorCombo.SelectedIndex < 0 && operatorCombo.Items.Count > 0)
                operatorCombo.SelectedIndex = 0;
            if (description != null && description.Value != null)
                row.Handler.Value = description.Value;

            if (RefreshFilterControlData != null)
                RefreshFilterControlData(field, description, row.Handler);
        }

        /// <summary>
        /// Some handlers change their value control with the operator.
        /// </summary>
        private void ShowInput(Row row, Control input)
        {
            foreach (var old in row.Grid.Children.OfType<Control>().Where(c => Grid.GetColumn(c) == 2 && c != input).ToList())
                row.Grid.Children.Remove(old);
            if (!row.Grid.Children.Contains(input))
            {
                Grid.SetColumn(input, 2);
                row.Grid.Children.Add(input);
            }
        }
    }
}
