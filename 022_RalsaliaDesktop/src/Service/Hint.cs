/*
 * Hint represents one file notification from the driver as a path, a hint type and an index
 * number, with value equality over all three. HintsAndRenames groups two path sets, and Free
 * releases both by setting them to null.
 */
namespace Ralsalia.Desktop.Service
{
    using System.Collections.Generic;

    public class Hint
    {
        public Hint(string filePath, DriverConstants.HintType hintType, ulong indexNumber)
        {
            this.FilePath = filePath;
            this.HintType = hintType;
            this.IndexNumber = indexNumber;
        }

        /// <summary>
        /// The raw number is cast without a check, so values outside the named HintType members are
        /// kept as they are.
        /// </summary>
        public Hint(string filePath, uint hintType, ulong indexNumber)
          : this(filePath, (DriverConstants.HintType)hintType, indexNumber)
        {
        }

        public DriverConstants.HintType HintType { get; private set; }

        public string FilePath { get; private set; }

        public ulong IndexNumber { get; private set; }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }

            if (other.GetType() != typeof(Hint))
            {
                return false;
            }

            var hint = other as Hint;
            return hint.HintType == HintType && hint.FilePath == FilePath && hint.IndexNumber == IndexNumber;
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so each field's hash is scaled before the
            // three are combined.
            return 36 * FilePath.GetHashCode() ^ HintType.GetHashCode() * 47 ^ IndexNumber.GetHashCode() * 32;
        }

        public override string ToString()
        {
            return string.Format("Hint: {0} {1} {2}", FilePath, HintType, IndexNumber);
        }
    }

    public struct HintsAndRenames
    {
        public HashSet<string> hints;
        public HashSet<string> renames;

        public void Free()
        {
            hints = null;
            renames = null;
        }
    }
}
