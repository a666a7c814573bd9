/*
 * Lets an object write itself to an IBinaryStreamWriter.
 */
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
	public interface IBinarySerializable
	{
		void Serialize(IBinaryStreamWriter writer);
	}
}
