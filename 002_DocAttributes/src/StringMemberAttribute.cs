/*
 * Marks a field and holds no data; only its presence matters.
 */
using System;

namespace DocAttributes
{
	[AttributeUsage(AttributeTargets.Field)]
	public class StringMemberAttribute : Attribute { }
}
