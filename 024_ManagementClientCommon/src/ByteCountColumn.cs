/*
 * Base for columns that show byte counts in megabytes: the constructors add an " (MB)" suffix to
 * the header, and CalculateValue formats raw byte values through ByteUtil in MB units.
 */
using System;
using Ralsalia.Common;

namespace Management.ClientCommon
{


	[Serializable]
	public abstract class ByteCountColumn<T> : GenericColumnInfo<T>
	{
		
		protected ByteCountColumn(ElementProperties property, bool visible)
			: this(property, 65, visible)
		{
		}

		protected ByteCountColumn(ElementProperties property, int size, bool visible)
			: base(property, size, visible)
		{
			DisplayName = DisplayName + " (MB)";
		}

		protected string CalculateValue(long value)
		{
			return ByteUtil.GetDisplayBytesString(value, ConvertType.MB);
		}
	}
}
