/*
 * Turns chunk signatures and numeric group ids into backslash-separated container paths, and maps
 * a signature to a group number. Both path builders cut a string into layers of layerChars
 * characters. The group variant first renders the id as groupBits/4 hex digits and stops early
 * when the digits run out. GetGroup reads the signature's leading bytes one nibble at a time, high
 * nibble first.
 */
using Ralsalia.Common;
using Ralsalia.Common.Signatures;
using System.Text;

namespace Ralsalia.Net.ChunkStore
{
	public class ChunkStorePathConverstion
	{
		public const int CharBits = 4; //	base 16

		public static string GetContainerPath(int numLayers, int layerChars, Signature signature)
		{
			string sigString = signature.ToString();
			var builder = new StringBuilder();
			int current = 0;
			for (int i = 0; i < numLayers; i++)
			{
				if (current != 0)
					builder.Append('\\');
				// Substring throws if numLayers times layerChars is longer than the signature
				// string.
				builder.Append(sigString.Substring(current, layerChars));
				current += layerChars;
			}
			return builder.ToString();
		}

		public static string GetContainerPath(int numLayers, int layerChars, int groupBits, int groupId)
		{
			string gString = ToNormalizedString(groupBits, groupId);
			var builder = new StringBuilder();
			for (int current = 0, i = 0; i < numLayers && current < gString.Length; current += layerChars, i++)
			{
				if (current != 0)
					builder.Append('\\');
				// Example: groupId 0x2A5, groupBits 12, layerChars 2 gives "2A5", then "2A\5",
				// with a short last layer.
				builder.Append(gString.Substring(current, System.Math.Min(layerChars, gString.Length - current)));
			}
			return builder.ToString();
		}

		public static string ToNormalizedString(int groupBits, int groupId)
		{
			var sb = new StringBuilder(groupBits/4);
			int len = groupBits/4;
			for (int i = len - 1; i >= 0; i--)
			{
				int startIndex = i*4;
				int right = 0xF << startIndex;
				int value = (groupId & right) >> startIndex;
				sb.Append(value.ToString("X1"));
			}
			return sb.ToString();
		}

		public static int GetGroup(int groupBits, Signature s)
		{
			var result = 0;
			int len = groupBits/4;
			byte[] sigBytes = s.Bytes;
			for (int i = 0; i < len; i++)
			{
				result <<= 4;
				int index = i/2;
				// Even nibble indexes take a byte's high half and odd ones its low half.
				int shift = (i%2 == 0) ? 4 : 0;
				result |= (sigBytes[index] >> shift) & 0xF;
			}
			return result;
		}

		public static int GetTotalGroupNumber(int groupBits)
		{
			return 1 << groupBits;
		}
	}
}
