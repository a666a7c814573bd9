/*
 * Column base that flattens a subclass-supplied description into one line of display text.
 */
using System;
using Ralsalia.Common;

namespace Management.ClientCommon
{
	[Serializable]
	public abstract class DescriptionColumnBase<T>: GenericColumnInfo<T>
	{
		protected DescriptionColumnBase(ElementProperties property, int size)
			: base(property, size)
		{
		}

		protected override string InnerCalculatePresentedString(T item)
		{
			string description = GetDescription(item);
			// Only "\r\n" pairs and tabs become spaces, so "a\r\nb\t" shows as "a b". A null
			// description throws here.
			return description.Replace("\r\n", " ").Replace('\t', ' ').Trim();
		}

	protected abstract String GetDescription(T item);
	}
}
