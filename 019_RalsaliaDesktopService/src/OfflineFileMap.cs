/*
 * Writes records pairing a file path with an index number to a temporary map file, and reads the
 * committed map back into a dictionary from index number to manifest node. Reset must run before
 * Add, because the writer starts out null; Reset also closes any writer still open.
 */
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class OfflineFileMap : IOfflineFileMap
    {
        private Ralsalia.Desktop.Common.IBinaryStreamWriter writer;
        private IPathLore pathLore = Self.GetPathLore();

        public void Add(string path, long indexNumber)
        {
            var record = Self.CreateOfflineFileIndex(path, indexNumber);
            record.Serialize(writer);
        }

        public void Reset()
        {
            Close();
            writer = Self.CreateBinaryStreamWriter(pathLore.GetPath(SpecialPath.TempOfflineFileMapPath), false);
        }

        public void Close()
        {
            if(writer != null) writer.Dispose();
        }

        /// <summary>
        /// Reads the committed OfflineFileMap.bin, not the .tmp file that Reset writes to, record
        /// by record until end of file.
        /// </summary>
        public static Dictionary<long, ManifestNode> Deserialize(IManifest manifest)
        {
            var result = new Dictionary<long, ManifestNode>();
            using(var reader = Self.CreateBinaryStreamReader(
                Self.GetPathLore().GetPath(SpecialPath.OfflineFileMapPath)))
            {
                while (!reader.IsEndOfFile())
                {
                    AddToMap(manifest, reader, result);
                }
            }

            return result;
        }

        private static void AddToMap(IManifest manifest, Ralsalia.Desktop.Common.IBinaryStreamReader reader, Dictionary<long, ManifestNode> result)
        {
            var index = Self.DeserializeOfflineFileIndex(reader);
            var node = manifest.GetNode(index.Path);
            // Paths the manifest no longer holds are skipped; a repeated index keeps the node from
            // its last record.
            if (node == null)
            {
                return;
            }
            result[index.Index] = node;
        }
    }
}
