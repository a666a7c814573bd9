using System;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis;

namespace Ralsalia.Server.Tools.Reports.Sis
{
	/// <summary>
	/// Keeps the given number of items that compare smallest: past the limit the item that
	/// compares greatest is dropped. ReverseSortedValues yields them smallest first.
	/// </summary>
	public class LimitedSizeHeap<T> : Heap<T>
	{
		private readonly int limitSize;

		public LimitedSizeHeap(int size, Comparison<T> comparer)
			: base(size + 1, (left, right) => comparer(right, left))
		{
			limitSize = size;
		}

		public override void Enqueue(T item)
		{
			base.Enqueue(item);
			if (Count > limitSize)
			{
				Dequeue();
			}
		}
	}
}
