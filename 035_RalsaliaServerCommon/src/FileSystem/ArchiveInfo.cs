using System;
using System.Globalization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// An archived (snapshot) version of a CVD: its machine version and when it was archived.
    /// ToString gives the name of the marker file kept in the layer's .archive folder, such as
    /// "3.2_636000000000000000" (version, then the UTC ticks), which Parse reads back.
    /// </summary>
    public class ArchiveInfo : IEquatable<ArchiveInfo>
    {
        private const char Separator = '_';

        public ArchiveInfo(ImageVersion version, DateTime archiveTime)
        {
            Version = version;
            ArchiveTime = archiveTime;
        }

        public ImageVersion Version { get; private set; }

        public DateTime ArchiveTime { get; private set; }

        public static ArchiveInfo Parse(string text)
        {
            int separator = text.LastIndexOf(Separator);
            if (separator < 0)
            {
                throw new FormatException("Bad archive marker '" + text + "'");
            }
            ImageVersion version = ImageVersion.Parse(text.Substring(0, separator));
            long ticks = long.Parse(text.Substring(separator + 1), CultureInfo.InvariantCulture);
            return new ArchiveInfo(version, new DateTime(ticks, DateTimeKind.Utc));
        }

        public override string ToString()
        {
            return Version + Separator.ToString() + ArchiveTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        }

        public bool Equals(ArchiveInfo other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(Version, other.Version) && ArchiveTime.ToUniversalTime() == other.ArchiveTime.ToUniversalTime();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ArchiveInfo);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((Version != null ? Version.GetHashCode() : 0) * 397) ^ ArchiveTime.ToUniversalTime().GetHashCode();
            }
        }
    }
}
