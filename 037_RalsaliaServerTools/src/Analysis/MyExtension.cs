using System;
using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// Runs an action on every element of a sequence, in order.
	/// </summary>
	public static class MyExtension
	{
		public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
		{
			foreach (T item in source)
			{
				action(item);
			}
		}
	}
}
