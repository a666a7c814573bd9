/*
 * Holds an immutable snapshot of one directory entry: its name, a directory flag, an optional
 * size, three timestamps, and data and metadata signatures. The static DirInfo and FileInfo
 * factories fill in defaults, using Signature.NullSignature for absent signatures and a null size
 * for directories. All public constructors and factories funnel into one private constructor.
 * Equality and hashing cover every field, so two entries match only when all of them agree.
 * CloneWithDifferentName copies everything but the name, which lets a wrapping file system rename
 * entries without touching the rest.
 */
namespace Ralsalia.Common.FileSystem
{
    using System;
    using Ralsalia.Common.Signatures;

    public class FileEntryInfo
    {
        private readonly bool isDir;
        /// <summary>
        /// Null for entries built through DirInfo or the size-less public constructor; FileInfo
        /// always supplies a value.
        /// </summary>
        private readonly long? size;
        private readonly DateTime createTime;
        private readonly DateTime modifyTime;
        private readonly DateTime lastAccessTime;
        private readonly Signature dataSignature;
        private readonly Signature metaSignature;
        private readonly string name;

        public static FileEntryInfo DirInfo(string name, DateTime createTime, DateTime modifyTime, DateTime lastAccessTime)
        {
            return DirInfo(name, createTime, modifyTime, lastAccessTime, Signature.NullSignature);
        }

        public static FileEntryInfo DirInfo(string name, DateTime createTime, DateTime modifyTime,
                                            DateTime lastAccessTime, Signature metaSignature)
        {
            // A directory never gets a data signature here; only the caller's metadata signature
            // is kept.
            return new FileEntryInfo(name, true, null, createTime, modifyTime, lastAccessTime, Signature.NullSignature, metaSignature);
        }

        public static FileEntryInfo FileInfo(string name, long size, DateTime createTime, DateTime modifyTime, DateTime lastAccessTime)
        {
            return FileInfo(name, size, createTime, modifyTime, lastAccessTime, Signature.NullSignature, Signature.NullSignature);
        }

        public static FileEntryInfo FileInfo(string name, long size, DateTime createTime, DateTime modifyTime,
                                             DateTime lastAccessTime, Signature dataSignature,
                                             Signature metaSignature)
        {
            return new FileEntryInfo(name, false, size, createTime, modifyTime, lastAccessTime, dataSignature, metaSignature);
        }

        /// <summary>
        /// Leaves size null even when isDir is false, so a file entry built this way reports no
        /// size.
        /// </summary>
        public FileEntryInfo(string name, bool isDir, DateTime createTime, DateTime modifyTime, DateTime lastAccessTime)
            : this(name, isDir, null, createTime, modifyTime, lastAccessTime, Signature.NullSignature, Signature.NullSignature) {}

        /// <summary>
        /// Stores the size even when isDir is true, unlike DirInfo, which always leaves it null.
        /// </summary>
        public FileEntryInfo(string name, bool isDir, long size, DateTime createTime, DateTime modifyTime, DateTime lastAccessTime)
            : this(name, isDir, size, createTime, modifyTime, lastAccessTime, Signature.NullSignature, Signature.NullSignature) {}

        private FileEntryInfo(string name, bool isDir, long? size, DateTime createTime, DateTime modifyTime, DateTime lastAccessTime, Signature dataSignature, Signature metaSignature)
        {
            this.name = name;
            this.isDir = isDir;
            this.createTime = createTime;
            this.modifyTime = modifyTime;
            this.lastAccessTime = lastAccessTime;
            this.size = size;
            this.dataSignature = dataSignature;
            this.metaSignature = metaSignature;
        }

        public string Name
        {
            get { return name; }
        }

        public bool IsDir
        {
            get { return isDir; }
        }

        public long? Size
        {
            get { return size; }
        }

        public DateTime CreateTime
        {
            get { return createTime; }
        }

        public DateTime ModifyTime
        {
            get { return modifyTime; }
        }

        public DateTime LastAccessTime
        {
            get { return lastAccessTime; }
        }

        public Signature DataSignature
        {
            get { return dataSignature; }
        }

        public Signature MetaSignature
        {
            get { return metaSignature; }
        }

        public bool Equals(FileEntryInfo other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // The name goes through static object.Equals, so two null names count as equal. The
            // nullable size compares by value, and null equals only null.
            return Equals(other.name, name) &&
                   other.isDir.Equals(isDir) &&
                   other.size.Equals(size) &&
                   other.createTime.Equals(createTime) &&
                   other.modifyTime.Equals(modifyTime) &&
                   other.lastAccessTime.Equals(lastAccessTime) &&
                   other.dataSignature.Equals(dataSignature) &&
                   other.metaSignature.Equals(metaSignature);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type check: an object of any derived type is rejected before the field
            // comparison.
            if (obj.GetType() != typeof (FileEntryInfo)) return false;
            return Equals((FileEntryInfo) obj);
        }

        public override int GetHashCode()
        {
            // Mixes each field in with the multiply-by-397-then-XOR pattern, and unchecked lets
            // the multiplication wrap instead of throwing. The field set must stay in step with
            // Equals so that equal entries hash alike.
            unchecked
            {
                var result = (name != null ? name.GetHashCode() : 0);
                result = (result*397) ^ isDir.GetHashCode();
                // A null size adds 0, the same as a size of 0. That only makes a collision between
                // such entries possible; it never breaks equality.
                result = (result*397) ^ (size == null ? 0 : size.Value.GetHashCode());
                result = (result*397) ^ createTime.GetHashCode();
                result = (result*397) ^ modifyTime.GetHashCode();
                result = (result*397) ^ lastAccessTime.GetHashCode();
                result = (result*397) ^ dataSignature.GetHashCode();
                result = (result*397) ^ metaSignature.GetHashCode();
                return result;
            }
        }

        /// <summary>
        /// Used by PathConvertingFileSystem to swap an encoded name for a decoded one while keeping
        /// size, times and signatures.
        /// </summary>
        public FileEntryInfo CloneWithDifferentName(string newName)
        {
            return new FileEntryInfo(newName, isDir, size, createTime, modifyTime, lastAccessTime, dataSignature, metaSignature);
        }

        public override string ToString()
        {
            // Directories print "dir"; files print their size with a "b" suffix, so a size of 512
            // gives "512b". A null size prints just "b".
            return string.Format("{0} ({1}), {2}, {3}, {4}", name, isDir ? "dir" : size + "b", createTime, modifyTime, lastAccessTime);
        }
    }
}
