using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.MessageQueue
{
    /// <summary>
    /// Carries the data and meta signatures of each volume as SimpleSerializer parameters: the key
    /// is "Data" or "Meta" followed by the volume id, the value the list of the signatures' hex
    /// forms.
    /// </summary>
    public class VolumeSignatureContainer : IVolumeSignatureContainer
    {
        private const string DataPrefix = "Data";
        private const string MetaPrefix = "Meta";

        public void DecodeSignatures(string encodedData,
                                     out IDictionary<int, IEnumerable<Signature>> dataSignatures,
                                     out IDictionary<int, IEnumerable<Signature>> metaSignatures)
        {
            dataSignatures = new Dictionary<int, IEnumerable<Signature>>();
            metaSignatures = new Dictionary<int, IEnumerable<Signature>>();
            foreach (var parameter in SimpleSerializer.DecodeParameters(encodedData))
            {
                // Both prefixes are four letters long.
                var signatures = parameter.Key.StartsWith(DataPrefix) ? dataSignatures : metaSignatures;
                signatures[int.Parse(parameter.Key.Substring(DataPrefix.Length))] =
                    SimpleSerializer.FromString(parameter.Value).Select(hex => new Signature(hex)).ToList();
            }
        }

        public string EncodeSignatures(IDictionary<int, IEnumerable<Signature>> dataSignatures,
                                       IDictionary<int, IEnumerable<Signature>> metaSignatures)
        {
            var parameters = new Dictionary<string, object>();
            foreach (var volume in dataSignatures)
            {
                parameters[DataPrefix + volume.Key] = SimpleSerializer.ToString(volume.Value);
            }
            foreach (var volume in metaSignatures)
            {
                parameters[MetaPrefix + volume.Key] = SimpleSerializer.ToString(volume.Value);
            }
            return SimpleSerializer.EncodeParameters(parameters);
        }
    }
}
