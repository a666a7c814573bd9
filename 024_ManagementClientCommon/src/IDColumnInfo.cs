/*
 * Base for ID columns that fixes the width at 80, optionally passing visibility through to the
 * base column.
 */
using System;
using Ralsalia.Common;

namespace Management.ClientCommon
{


	[Serializable]
	public abstract class IDColumnInfo<T> : GenericColumnInfo<T>
	{
		
		protected IDColumnInfo(ElementProperties property)
			: base(property, 80)
		{
		}

		protected IDColumnInfo(ElementProperties property, bool visible)
			: base(property, 80, visible)
		{
		}
	}
}
