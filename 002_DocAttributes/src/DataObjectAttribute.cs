/*
 * Marks a class and holds no data; only its presence matters.
 */
using System;

namespace DocAttributes
{
	[AttributeUsage(AttributeTargets.Class)]
	public class DataObjectAttribute : Attribute { }
}
