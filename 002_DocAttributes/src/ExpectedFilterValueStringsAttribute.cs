/*
 * Marks one field with a Type, kept in StringValueType; a field can carry only one of these.
 */
using System;

namespace DocAttributes
{
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public class ExpectedFilterValueStringsAttribute : Attribute
	{
		public Type         StringValueType           { get; set; }
		
		public ExpectedFilterValueStringsAttribute(Type valueType)
		{
			StringValueType = valueType;
		}
	}
}
