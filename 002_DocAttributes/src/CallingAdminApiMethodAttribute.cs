/*
 * Tags a method with the name of an admin API method it calls, and optionally that method's
 * parameter types; a method may carry several of these tags.
 */
using System;

namespace DocAttributes
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class CallingAdminApiMethodAttribute : Attribute
	{
		public string       MethodName     { get; set; }
		public Type[]		ParameterTypes { get; set; }
	  
		/// <summary>
		/// Leaves ParameterTypes null.
		/// </summary>
		public CallingAdminApiMethodAttribute(string methodName)
		{
			MethodName = methodName;
		}
		public CallingAdminApiMethodAttribute(string methodName, params Type[] parametersTypes)
		{
			MethodName = methodName;
			ParameterTypes = parametersTypes;
		}
	}
}
