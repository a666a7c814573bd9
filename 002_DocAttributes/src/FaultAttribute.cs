/*
 * Marks a class and holds no data; the attribute class itself carries the DataObject marker.
 */
using System;

namespace DocAttributes
{
	[AttributeUsage(AttributeTargets.Class)]
	[DataObjectAttribute]
	public class FaultAttribute : Attribute { }
}
