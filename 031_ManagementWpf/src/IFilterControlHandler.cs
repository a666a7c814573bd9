using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;
using System.Windows;

namespace Management.Wpf
{
	/// <summary>
	/// An interface which is in charge of the control rendering for a filter control, according
	/// to the actual value for the filter expression to be built. 
	/// </summary>
	public interface IFilterControlHandler
	{
		/// <summary>
		/// A method to return the actual filter expression which should be considered by the inner control.
		/// </summary>
		FilterDescriptionOrFilterExpression Filter { get; }

		/// <summary>
		/// The actual value which should be pointed to by default as a value placeholder.
		/// </summary>
		object Value { get; set; }

		/// <summary>
		/// The data so far which should be considered for values while no filter was provided.
		/// </summary>
		object Data { set; }

		/// <summary>
		/// The inner control which handles the selection of the filter operator.
		/// </summary>
		Control OperatorControl { get; }

		/// <summary>
		/// The inner user control which will handle filtering over the given query result columns.
		/// </summary>
		Control InputControl { get; }

		/// <summary>
		/// The filter operator which was selected so far.
		/// </summary>
		QueryFilterOperator Operator { get; set; }

		/// <summary>
		/// A collection of supported operators for the given column.
		/// </summary>
		ICollection<QueryFilterOperator> SupportedActions { get; }

		/// <summary>
		/// A callback to be invoked with the "new" selected operator, the new <see cref="OperatorControl"/>
		/// and the control's container.
		/// </summary>
		event Action<QueryFilterOperator, Control, Grid> OperatorControlSelectionChanged;
	}
}
