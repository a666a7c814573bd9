/*
 * Converts between a list and a single string, and between a parameter dictionary and an encoded
 * string; the decoding side returns strings where encoding accepts objects.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.SerializedObjects
{
    public interface ISimpleSerializer
    {
        IEnumerable<string> FromString(string s);

        string SerializeToString<T>(IList<T> list);

        string EncodeParameters(IDictionary<string, object> parameters);

        IDictionary<string, string> DecodeParameters(string serializedData);
    }
}
