using System;
using System.Linq;

namespace Ralsalia.Desktop.AppConvert
{
    /// <summary>
    /// An assembly name compared in one form: a display name ("A, Version=1.0.0.0, Culture=neutral")
    /// and the installer's form ("A,version=\"1.0.0.0\",culture=\"neutral\"") give the same name.
    /// Parts are compared in their order, without case, spaces or quotes.
    /// </summary>
    public class FusionName
    {
        private readonly string normalized;

        public FusionName(string name)
        {
            normalized = string.Join(",", name.Split(',').Select(part => part.Replace("\"", "").Replace(" ", "").ToLowerInvariant()));
        }

        public override bool Equals(object obj)
        {
            var other = obj as FusionName;
            return other != null && other.normalized == normalized;
        }

        public override int GetHashCode()
        {
            return normalized.GetHashCode();
        }

        public override string ToString()
        {
            return normalized;
        }
    }
}
