using System;
using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// Runs an action on every element of a sequence, in order (with its index, if the action takes one).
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

		public static void ForEach<T>(this IEnumerable<T> source, Action<T, int> action)
		{
			int index = 0;
			foreach (T item in source)
			{
				action(item, index++);
			}
		}
	}
}
