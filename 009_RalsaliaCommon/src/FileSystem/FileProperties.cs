/*
 * Value type naming a stored file by path, signature, optional size and FileType. Equality and
 * hashing use all four fields. The overload taking a DedupIndexFileInfo compares only signature
 * and size. Factory methods build disk-only entries (path only) and metadata entries (size 0), and
 * Clone copies the value, optionally under another path.
 */
using System.Collections.Generic;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.FileSystem
{
    public struct FileProperties
    {
        public string path;
        public Signatures.Signature signature;
        public long? size;
        public FileType type;

        public override string ToString()
        {
            return string.Format("[Path: {0}, Signature: {1}, Size: {2}, Type: {3}]", path, signature, size, type);
        }

        public bool Equals(FileProperties other)
        {
            return signature.Equals(other.signature)
                   && string.Equals(path, other.path)
                   && size == other.size
                   && type == other.type;
        }

        public bool Equals(DedupIndexFileInfo other)
        {
            return signature.Equals(other.DataSignature) && size == other.Size;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            return obj is FileProperties && Equals((FileProperties)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = signature.GetHashCode();
                hashCode = (hashCode * 397) ^ (path != null ? path.GetHashCode() : 0);
                // Size is cut to its low 32 bits and a missing size hashes like 0; Equals still
                // tells null from 0, which hashing permits.
                hashCode = (hashCode * 397) ^ (int)size.GetValueOrDefault();
                hashCode = (hashCode * 397) ^ (int)type;
                return hashCode;
            }
        }

        public FileProperties Clone(string newPath = null, bool setPathToNull = false)
        {
            // A non-empty newPath always wins; setPathToNull matters only when newPath is null or
            // empty, and then that value is kept, so Clone(null, true) clears the path.
            if (string.IsNullOrEmpty(newPath) && !setPathToNull)
                newPath = path;

            return new FileProperties
            {
                path = newPath,
                signature = signature,
                type = type,
                size = size
            };
        }

        public long GetSize()
        {
            return size == null ? 0 : size.Value;
        }

        public static FileProperties DiskOnly(string path)
        {
            // Signature stays at its default and size at null, so GetSize reports 0.
            return new FileProperties { path = path, type = FileType.DiskOnlyData };
        }

        public static FileProperties MetaData(Signatures.Signature metaSignature)
        {
            return MetaData(null, metaSignature);
        }

        public static FileProperties MetaData(string path, Signatures.Signature metaSignature)
        {
            return new FileProperties
            {
                path = path,
                signature = metaSignature,
                size = 0,
                type = FileType.MetaData
            };
        }

        public IList<FileProperties> ToList()
        {
            return new List<FileProperties>
            {
                Clone()
            };
        }
    }
}
