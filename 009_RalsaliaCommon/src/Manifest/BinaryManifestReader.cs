using System.IO;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Reads a binary manifest of any supported version: the stream's start names the version, and
    /// that version's entry reader reads the rest.
    /// </summary>
    public class BinaryManifestReader : IManifestReader
    {
        /// <summary>
        /// Consumes the stream's start; the reader returned goes on from the header.
        /// </summary>
        public IBinaryManifestEntryReader CreateEntryReader(Stream inStream)
        {
            return LazyManifest.CreateEntryReader(AbstractBinaryManifestEntryReader.CheckStreamStart(inStream));
        }

        public IManifest Read(Stream inStream)
        {
            IBinaryManifestEntryReader reader = CreateEntryReader(inStream);
            IManifest result = reader.ReadManifestHeader(inStream);
            reader.ReadManifestData(inStream, result);
            return result;
        }
    }
}
