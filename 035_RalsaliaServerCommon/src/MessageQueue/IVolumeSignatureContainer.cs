/*
 * Converts two int-keyed signature dictionaries, one for data and one for metadata, to a single
 * string and back. The string form suits the string payloads IMessageEnqueuer accepts.
 */
using System.Collections.Generic;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.MessageQueue
{
    public interface IVolumeSignatureContainer
    {
        void DecodeSignatures(string encodedData,
                              out IDictionary<int, IEnumerable<Signature>> dataSignatures,
                              out IDictionary<int, IEnumerable<Signature>> metaSignatures);
        string EncodeSignatures(IDictionary<int, IEnumerable<Signature>> dataSignatures,
                                IDictionary<int, IEnumerable<Signature>> metaSignatures);
    }
}
