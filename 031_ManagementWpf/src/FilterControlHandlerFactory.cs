/*
 * Maps filter element properties to handler types found by reflection, and supplies the abstract
 * handlers that turn a filter value into an input control and back. The static constructor scans
 * assemblies once, recording each class with ColumnFilterTypeAttribute and a parameterless
 * constructor under the attribute's property. GetHandler then builds a fresh handler per call.
 * Each abstract handler owns one WPF control, exposed through InputControl, and converts between
 * its content and Value, mostly by passing the selected or typed text to the base class's Parse
 * and selecting the display string that matches a given value. Some also shape the operator or
 * filter expression, for AD value lists, string IN lists and comma separated numbers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Controls;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;
using System.Collections;
using Management.ClientCommon;
using Management.Wpf.Controls;

namespace Management.Wpf
{
    public static class FilterControlHandlerFactory
    {
        /// <summary>
        /// Keyed by the attribute's property; filled only in the static constructor and read
        /// afterwards by GetHandler.
        /// </summary>
        private static readonly IDictionary<ElementProperties, ConstructorInfo> handlerCtors =
                    new Dictionary<ElementProperties, ConstructorInfo>();
        private static readonly ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(FilterControlHandlerFactory));

        /// <summary>
        /// Runs once, before the class is first used, and sees only assemblies already loaded into
        /// the AppDomain at that moment; handler types in assemblies loaded later are not
        /// registered.
        /// </summary>
        static FilterControlHandlerFactory()
        {
            Assembly[] appDomAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly a in appDomAssemblies)
            {
                foreach (Type t in a.GetTypes())
                {
                    // Passing false here, together with the attribute's Inherited = false, means
                    // only directly decorated classes are registered; the abstract bases below
                    // carry no attribute.
                    object[] o = t.GetCustomAttributes(typeof(ColumnFilterTypeAttribute), false);
                    if (o.Length > 0)
                    {
                            // Found element handler
                        try
                        {
                            // The empty type array asks for a public parameterless constructor;
                            // classes without one are logged and skipped.
                            ConstructorInfo ci = t.GetConstructor(new Type[0]);
                            if (ci == null)
                            {
                                    logger.ErrorFormat("Failed creating filter control handler {0} because it is missing the proper ctor.", t);
                                    continue;
                            }
                            handlerCtors.Add(((ColumnFilterTypeAttribute) o[0]).Property, ci);
                        }
                        catch (TargetInvocationException ex)
                        {
                            logger.Error("Failed creating filter control handler, skipping.", ex);
                            continue;
                           
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each call invokes the stored constructor, so every caller gets its own handler instance
        /// with its own control; fieldName is expected to be a registered property.
        /// </summary>
        public static IFilterControlHandler GetHandler(ElementProperties fieldName)
        {
            ConstructorInfo ci;
            handlerCtors.TryGetValue(fieldName, out ci);
            return (IFilterControlHandler)ci.Invoke(new object[0]);
        }
    }

    /// <summary>
    /// Marks a concrete filter handler class and names the element property it serves; read by the
    /// factory's assembly scan.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ColumnFilterTypeAttribute : Attribute
    {
        private readonly ElementProperties property;
        public ColumnFilterTypeAttribute(ElementProperties property)
        {
            this.property = property;
        }

        public ElementProperties Property
        {
            get { return property; }
        }
    }

    #region TypeHandlers

    /// <summary>
    /// Numeric Handler
    /// </summary>
    public abstract class NumericFloatControlHandler : FilterControlHandlerBase
    {
        private readonly FloatingPointTextBox control = new FloatingPointTextBox();
        public override Control InputControl
        {
            get {
                return control;
                 }
        }

        /// <summary>
        /// The getter reads the typed text through the base class's Parse; the setter writes
        /// value.ToString(), so value must not be null.
        /// </summary>
        public override object Value
        {
            get { return Parse(control.Text); }
            set { control.Text = value.ToString();}
        }
    }

    public abstract class NumericIntControlHandler : FilterControlHandlerBase
    {
        /// <summary>
        /// The field is typed TextBox but holds an IntegerTextBox.
        /// </summary>
        private readonly TextBox control = new IntegerTextBox();
        public override Control InputControl
        {
			get { return control; }
        }

        public override object Value
        {
        	get { return Parse(control.Text); }
        	set { control.Text = value.ToString();}
        }
    }

    /// <summary>
    /// enum types.
    /// </summary>
    public abstract class DisplayEnumControlHandler<T, TU> : FilterControlHandlerBase where T : IDisplayEnum<TU>, new()
    {
        /// <summary>
        /// A single mutable converter instance: setting CodeValue changes DisplayStringValue, so
        /// both the list building and the Value setter overwrite its current code.
        /// </summary>
        private readonly T enumType;
        private readonly ComboBox combo;
		public override Control InputControl
            {
                get
                {
                    // The combo is filled lazily, on first access and only while empty. Display
                    // strings are sorted ordinally, so "Zeta" comes before "alpha" because
                    // uppercase letters have lower code points.
                    if (combo.Items.Count == 0)
                    {
                        List<string> l = new List<string>(enumType.Values.Count);
                        foreach (TU i in enumType.Values)
                        {
                            enumType.CodeValue = i;
                            l.Add(enumType.DisplayStringValue);
                        }
                        l.Sort(string.CompareOrdinal);

                        foreach (string s in l)
                        {
                            combo.Items.Add(s);
                        }
                    }
                    return combo;
                }
            }

            public override object Value
            {
                get
                {
                    // Nothing selected gives null; a selected string that FromString cannot
                    // convert also gives null instead of throwing.
                    if (combo.SelectedValue == null)
                    {
                        return null;
                    }
                    object ret;
                    try
                    {
                        ret = enumType.FromString((string)combo.SelectedValue);
                    }
                    catch (Exception)
                    {
                        ret = null;
                    }

                    return ret;
                }
                set
                {
                    ((ComboBox)InputControl).SelectedValue = "";
                    // The InputControl access just above fills the combo if it is still empty, so
                    // the display string assigned below can find its item; value must be a boxed
                    // TU.
                    enumType.CodeValue = (TU)value;
                    // Selects the entry matching the display string.
                    combo.SelectedItem = enumType.DisplayStringValue;
                }
            }

            /// <summary>
            /// The new() constraint lets each handler create its own converter, and each handler
            /// also gets its own ComboBox.
            /// </summary>
            protected DisplayEnumControlHandler()
            {
            	enumType = new T();
                combo = new ComboBox();
            }
    }

    /// <summary>
    /// Closed forms over the code type; derived handlers choose one by the numeric type of their
    /// enum codes.
    /// </summary>
    public abstract class DisplayIntEnumControlHandler<T> : DisplayEnumControlHandler<T, int> where T : IDisplayEnum<int>, new()
    {
    }

    public abstract class DisplayShortEnumControlHandler<T> : DisplayEnumControlHandler<T, short> where T : IDisplayEnum<short>, new()
    {
    }

    public abstract class DisplayByteEnumControlHandler<T> : DisplayEnumControlHandler<T, byte> where T : IDisplayEnum<byte>, new()
    {
    }

    public abstract class DisplayLongEnumControlHandler<T> : DisplayEnumControlHandler<T, long> where T : IDisplayEnum<long>, new()
    {
    }

    public abstract class ExInStateControlHandler : FilterControlHandlerBase
    {
    		private readonly ComboBox combo = new ComboBox();
         /// <summary>
         /// The items are the strings for false and true, and the setter maps a bool to the same
         /// strings, so SelectedItem matches by string equality.
         /// </summary>
         protected ExInStateControlHandler()
    	 {
             combo.Items.Add(ManagementStrings.GatewayEnabled(false));
    		 combo.Items.Add (ManagementStrings.GatewayEnabled(true));
    	 }
            
        public override Control InputControl
        {
			get { return combo; }
        }

        public override object Value
        {
            get
            {
                // The selected string goes to the base Parse, so how it becomes a value again
                // depends on that method.
                if (combo.SelectedValue != null)
                {
                    return Parse((string) combo.SelectedValue);
                }
                return null;
            }                        
            set
            {
                string val = ManagementStrings.GatewayEnabled((bool) value);
                combo.SelectedItem = val;

            }   
        }    
    }


    #region Gateway Types

    public abstract class GatewayOnOffControlHandler : FilterControlHandlerBase
    {
        private readonly ComboBox combo = new ComboBox();

        /// <summary>
        /// Items in order Off, On; the setter expects a boxed bool and selects the matching string.
        /// </summary>
        protected GatewayOnOffControlHandler()
        {
            combo.Items.Add(ManagementStrings.Off());
            combo.Items.Add(ManagementStrings.On());
        }

        public override Control InputControl
        {
            get { return combo; }
        }

        public override object Value
        {
            get
            {
                if (combo.SelectedValue != null)
                {
                    return Parse((string) combo.SelectedValue);
                }
                return null;
            }
            set
            {
                string val = (bool) value ? ManagementStrings.On() : ManagementStrings.Off();
                combo.SelectedItem = val;

            }

        }
    }

    public abstract class GatewayUpDownControlHandler : FilterControlHandlerBase
    {
        private readonly ComboBox combo = new ComboBox();

        /// <summary>
        /// Items in order Up, Down; the setter expects a boxed bool, true selecting Up.
        /// </summary>
        protected GatewayUpDownControlHandler()
        {
            combo.Items.Add(ManagementStrings.Up());
            combo.Items.Add(ManagementStrings.Down());
        }

        public override Control InputControl
        {
            get { return combo; }
        }

        public override object Value
        {
            get
            {
                if (combo.SelectedValue != null)
                {
                    return Parse((string)combo.SelectedValue);
                }
                return null;
            }
            set
            {
                string val = (bool)value ? ManagementStrings.Up() : ManagementStrings.Down();
                combo.SelectedItem = val;
            }
        }
    }

    public abstract class UpDownControlHandler : FilterControlHandlerBase
    {
        private readonly ComboBox combo = new ComboBox();

        /// <summary>
        /// Three items; the setter takes the display string ServerStatusStringEnum gives for the
        /// code, so value must be a boxed int whose string matches one of these items.
        /// </summary>
        protected UpDownControlHandler()
        {
            combo.Items.Add(ManagementStrings.Up());
            combo.Items.Add(ManagementStrings.Down());
            combo.Items.Add(ManagementStrings.VersionMismatch());
        }

        public override Control InputControl
        {
            get { return combo; }
        }

        public override object Value
        {
            get
            {
                if (combo.SelectedValue != null)
                {
                    return Parse((string)combo.SelectedValue);
                }
                return null;
            }
            set
            {
                Ralsalia.Management.Common.DisplayEnum.ServerStatusStringEnum serverStatusStringEnum =
                    new Ralsalia.Management.Common.DisplayEnum.ServerStatusStringEnum {CodeValue = (int) value};
                string val = serverStatusStringEnum.DisplayStringValue;
                combo.SelectedItem = val;
            }
        }
    }


    #endregion

    public abstract class AdDataComboBoxControlHandler : FilterControlHandlerBase
    {
        /// <summary>
        /// A multi-selection combo whose items are ComboBoxItem wrappers supplied through Data;
        /// selected labels are joined with ", " for display.
        /// </summary>
        private readonly MultiComboBox combo = new MultiComboBox();

        /// <summary>
        /// Equality and hash code depend only on the wrapped string, so a new wrapper made by the
        /// Value setter compares equal to an ItemsSource wrapper holding the same string.
        /// </summary>
        class ComboBoxItem : IEquatable<ComboBoxItem>
        {
            public readonly string value;

            public ComboBoxItem(string value)
            {
                this.value = value;
            }

            public bool Equals(ComboBoxItem other)
            {
                if (ReferenceEquals(null, other)) return false;
                if (ReferenceEquals(this, other)) return true;
                return Equals(other.value, value);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != typeof (ComboBoxItem)) return false;
                return Equals((ComboBoxItem) obj);
            }

            public override int GetHashCode()
            {
                return (value != null ? value.GetHashCode() : 0);
            }

            /// <summary>
            /// A null or empty value displays as the bracketed "none" text, while the value field
            /// keeps the original for filtering.
            /// </summary>
            public override string ToString()
            {
                return (!string.IsNullOrEmpty(value)) ? value : ManagementStrings.noneWithBrackets();
            }
        }

        protected AdDataComboBoxControlHandler()
        {
            combo.SelectionMode = SelectionMode.Multiple;
            combo.DisplaySeparator = ", ";
        }

        /// <summary>
        /// Expects a string[]; each element, including null or empty ones, becomes one item.
        /// </summary>
        public override object Data
        {
            set
            {
                combo.ItemsSource = BuildItemSource((string[])value);
            }
        }

        public override object Value
        {
            get
            {
                // Returns null, not an empty array, when nothing is selected.
                if (combo.SelectedItems.Count == 0)
                {
                    return null;
                }
                return SelectedItemsAsArray();
            }
            set
            {
                // Accepts a string[] as is; otherwise value must be a string, which is split on
                // commas with each part trimmed. For example, "a, b ,c" gives ["a","b","c"]. The
                // old selection is replaced entirely.
                string[] values;
                if (value is string[])
                {
                    values = (string[])value;
                }
                else
                {
                    values = ((string)value).Split(new[] { ',' });
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = values[i].Trim();                        
                    }
                }
                combo.SelectedItems.Clear();
                foreach (string oneVal in values)
                {
                    combo.SelectedItems.Add(new ComboBoxItem(oneVal));                   
                }
                combo.LoadLabelContents();
            }
        }


        private string[] SelectedItemsAsArray()
        {
            string[] ret = new string[combo.SelectedItems.Count];
            for (int i=0; i < ret.Length; i++)
            {
                ret[i] = ((ComboBoxItem) combo.SelectedItems[i]).value;
            }
            return ret;
        }

        public override Control InputControl
        {
			get { return combo; }
        }

        /// <summary>
        /// Always an AD IN expression over the selected strings, whatever Operator holds; with
        /// nothing selected the array is empty.
        /// </summary>
        public override FilterDescriptionOrFilterExpression Filter
        {
            get
            {
                return ClientCommon.FilterHelper.GetFilterExpressionForAdIn(FieldCode, SelectedItemsAsArray());
            }
        }

        public override QueryFilterOperator Operator {
            get
            {
                return base.Operator;
            }
            // Eq is stored as In, so equality on AD data becomes a membership test; any other
            // operator is stored unchanged.
            set
            {
                QueryFilterOperator.Codes valCode = value.EnumValue;
                if (valCode == QueryFilterOperator.Codes.Eq)
                {
                    base.Operator = QueryFilterOperator.In;
                }
                else
                {
                    base.Operator = value;
                }    
            }
        }

        private static List<ComboBoxItem> BuildItemSource(string[] values)
        {
            List<ComboBoxItem> ret = new List<ComboBoxItem>(values.Length);
            foreach (string value in values)
            {
                ret.Add(new ComboBoxItem(value));
            }
            return ret;
        }
    }

    /// <summary>
    /// bool type.
    /// </summary>
    public abstract class BoolControlHandler : FilterControlHandlerBase
    {
        private readonly ComboBox combo = new ComboBox();

        protected BoolControlHandler()
        {
            // These are exactly the strings bool.ToString() returns, so the setter can select by
            // value.ToString(); for example, true selects "True".
            combo.Items.Add("False");
            combo.Items.Add("True");
        }

        public override Control InputControl
        {
            get {
                return combo;
            }
        }

        public override object Value
        {
            get
            {
                if (combo.SelectedValue != null)
                {
                    return Parse((string) combo.SelectedValue);
                }
                return null;
            }
            set
            {
                combo.SelectedItem = value.ToString();
            }
        }
    }

    /// <summary>
    /// User/computer attributes.
    /// </summary>
    public abstract class StringControlHandler : FilterControlHandlerBase
    {
        protected readonly TextBox control = new TextBox();
        public override Control InputControl
        {
			get{
				return control;
				}
        }

        public override object Value
        {
            get { return Parse(control.Text); }
            set
            {
                // An object[] is joined with ", ", so {1, "x", 2} shows as "1, x, 2"; anything
                // else shows its ToString().
                if (value is object[])
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    bool wasContent = false;
                    foreach(object obj in (object[])value)
                    {
                        if(wasContent)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(obj);
                        wasContent = true;
                    }
                    control.Text = sb.ToString();
                }
                else
                {
                    control.Text = value.ToString();
                }
            }
        }

        public override FilterDescriptionOrFilterExpression Filter
        {
            get
            {
                // With In, the parsed Value is cast to string and passed as the list text;
                // otherwise a single field, operator and value description is built.
                if (Operator.Equals(QueryFilterOperator.In))
                {
                    return ClientCommon.FilterHelper.GetFilterExpressionForIn(FieldCode, (string) Value);
                }
                return new FilterDescriptionOrFilterExpression(new FilterDescription(FieldCode, Operator, Value));
            }
        }
    }

    /// <summary>
    /// Keeps its own plain TextBox for lists alongside the base IntegerTextBox for single numbers;
    /// which one is shown and read depends on the current operator.
    /// </summary>
    public abstract class CommaSeperatedValuesControlHandler : NumericIntControlHandler
    {
        private const int InOperatorCode = 11;

        protected TextBox control = new TextBox();

        public override Control InputControl
        {
            get 
            {
                // No operator yet, or one whose CodeValue equals InOperatorCode, selects the list
                // box; other operators fall back to the integer box.
                if (Operator == null || Operator.CodeValue == InOperatorCode)
                {
                    return control;
                }
                return base.InputControl;
            }
        }

        public override object Value
        {
            get
            {
                if (Operator == null || Operator.CodeValue == InOperatorCode)
                {//Parse it to an array of numbers compareable to the DB entry
                    return ArrayFromInputString(control.Text);
                }
                return base.Value;
            }
            set
            {
                // Chooses by value type, not operator: only an exact object[] goes to the list box
                // (a string[] does not), and anything else goes to the integer box.
                if (value.GetType() == typeof(object[]))
                {
                    control.Text = StringFromArray((object[])value);
                }
                else
                {
                    base.Value = value;
                }
            }
        }

        /// <summary>
        /// Splits on ';' and ',', trims each part and keeps only parts that parse as Int64, boxed
        /// as long. For example, "1, 2;x; 3" gives {1L, 2L, 3L}, and empty text gives an empty
        /// array.
        /// </summary>
        private object[] ArrayFromInputString(object value)
        {
            List<object> valueList = new List<object>();
            char[] separators = new char[] { ';', ',' };
            string[] parts = ((string)value).Split(separators);
            for(int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
                long parsedValue;
                if(Int64.TryParse(parts[i],out parsedValue))
                {
                    valueList.Add(parsedValue);
                }
            }
            return valueList.ToArray();
        }

        /// <summary>
        /// Joins with "," and no spaces, so {1, 2, 3} gives "1,2,3"; ArrayFromInputString reads
        /// this form back.
        /// </summary>
        private string StringFromArray(object[] values)
        {
            string res = "";
            for(int i=0; i < values.Length; i++)
            {
                object value = values[i];
                res = res + value;
                if(i < values.Length-1)
                {
                    res = res + ",";
                }
            }
            return res;
        }
    }

    /// <summary>
    /// Adds nothing of its own; it uses the plain text box, the object[] joining and the In
    /// handling of StringControlHandler.
    /// </summary>
    public abstract class ImageVersionControlHandler : StringControlHandler
    {

    }
    #endregion
}
