/*
 * Base class for one filter row. Subclasses supply a field code, an input control and a value. The
 * base supplies an operator combo box filled from the handler that
 * FilterSupportedActionsHandlerFactory returns for that field. The combo is filled lazily on the
 * first read of OperatorControl, so FieldCode must be usable by then. Operator turns the selected
 * display string back into a QueryFilterOperator. Filter combines the field code, operator and
 * Value into a filter description. Selection changes are raised again through
 * OperatorControlSelectionChanged, together with the input control and the grid that holds the
 * combo.
 */
namespace Management.Wpf
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Controls;
    using Management.ClientCommon;
    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.Resources;
    using Ralsalia.Management.Common;

    public abstract class FilterControlHandlerBase : IFilterControlHandler
    {
        /// <summary>
        /// One combo per handler instance, created empty; the constructor subscribes to it before
        /// any items are added.
        /// </summary>
        private readonly ComboBox operatorControl = new ComboBox();

        protected FilterControlHandlerBase()
        {
            operatorControl.SelectionChanged += OperatorControl_SelectionChanged;
        }

        void OperatorControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = (ComboBox) sender;
            // Precondition: the combo must sit directly inside a Grid, or this cast throws.
            var grid = (Grid)combo.Parent;

            if(OperatorControlSelectionChanged != null)
                OperatorControlSelectionChanged(Operator, InputControl, grid);
        }

        public ICollection<QueryFilterOperator> SupportedActions
        {
            get
            {
                // The operator set is fetched from the factory again on every read, keyed by
                // FieldCode.
                IFilterSupportedActionsHandler handler = FilterSupportedActionsHandlerFactory.GetHandler(FieldCode);
                return handler.SupportedActions;
            }
        }

        protected abstract ElementProperties FieldCode { get; } 

        public object Parse(string input)
        {
            // Parsing of the input text is delegated to the parser registered for this field code.
            IInputParser parser = InputParserFactory.GetParser(FieldCode);
            return parser.Parse(input);
        }

        public Control OperatorControl
        {
            get
            {
                // Items are added only while the combo is empty, so repeated reads don't duplicate
                // entries; the items are display strings, not operator objects.
                if(operatorControl.Items.Count == 0)
                    foreach (QueryFilterOperator @operator in SupportedActions)
                        operatorControl.Items.Add(@operator.DisplayStringValue);
                    
                return operatorControl;
            }
        }

        public abstract Control InputControl { get; }

        /// <summary>
        /// Write-only and a no-op by default; subclasses override it to receive data.
        /// </summary>
        public virtual object Data {set {}}

        public virtual QueryFilterOperator Operator
        {
            get
            {
                var @operator = new QueryFilterOperator();
                // Null when nothing is selected; otherwise FromString maps the selected display
                // string to a code value on a fresh operator.
                if (((ComboBox)OperatorControl).SelectedValue == null)
                    return null;
                @operator.CodeValue = @operator.FromString(((ComboBox) OperatorControl).SelectedValue.ToString());
                return @operator;
            }
            // Selects the entry of the item collection, matching by display string.
            set
            {
                ((ComboBox) OperatorControl).SelectedItem = value.DisplayStringValue;
            }
        }

        public abstract object Value { get; set; }

        public virtual FilterDescriptionOrFilterExpression Filter
        {
            get
            {
                // Operator and Value are read at call time, so the operator passed in is null when
                // no entry is selected.
                return new FilterDescriptionOrFilterExpression(
                    new FilterDescription(
                        FieldCode,
                        Operator,
                        Value));
            }
        }


        public event Action<QueryFilterOperator, Control, Grid> OperatorControlSelectionChanged;
    }
}
