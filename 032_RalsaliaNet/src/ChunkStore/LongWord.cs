/*
 * Holds a fixed-length multiword integer as an int array, with the least significant word at index
 * zero. It offers in-place shifting, per-word bit operations, byte access, value equality and a
 * hexadecimal dump. The constructors reverse the caller's array, so the last input word becomes
 * data[0]; getByte, leftShift and ToString all rely on that order.
 */
using System.Text;

namespace Ralsalia.Net.ChunkStore
{
    public class LongWord
    {
        private readonly int length;
        private int[] data;

        private int? hashCode;

        public LongWord(int[] words)
        {
            this.length = words.Length;
            fillFrom(words);
        }

        /// <summary>
        /// Takes only the first len entries of words, since fillFrom reads words[len - 1] down to
        /// words[0].
        /// </summary>
        public LongWord(int[] words, int len)
        {
            length = len;
            fillFrom(words);
        }

        public LongWord(LongWord lword)
        {
            length = lword.length;
            data = new int[length];
            for (int i = 0; i < length; i++)
            {
                this.data[i] = lword.data[i];
            }
        }

        public int Length
        {
            get { return length; }
        }

        /// <summary>
        /// Shifts the whole value left by shift bits, working from the top word down so each word
        /// still sees its lower neighbour's unshifted bits. The mask of shift ones keeps only the
        /// bits carried out of data[i - 1], dropping the sign bits that an arithmetic right shift
        /// of a negative int adds; for example, shift 4 gives mask 15. Bits shifted out of the top
        /// word are lost.
        /// </summary>
        public void leftShift(int shift)
        {
            int mask = 0;
            for (int k = 0; k < shift; k++)
            {
                mask = (mask << 1) | 1;
            }

            for (int i = length - 1; i > 0; --i)
            {
                int carryover = (data[i - 1] >> 32 - shift) & mask;
                data[i] = (data[i] << shift) | carryover;
            }

            data[0] = data[0] << shift;
        }

        public int getWord(int index)
        {
            return data[index];
        }

        public void setWord(int index, int value)
        {
            data[index] = value;
        }

        public void and(int index, int value)
        {
            data[index] &= value;
        }

        public void or(int index, int value)
        {
            data[index] |= value;
        }

        public void xor(int index, int value)
        {
            data[index] ^= value;
        }

        public void clear()
        {
            for (int i = 0; i < length; ++i)
            {
                data[i] = 0;
            }
        }

        /// <summary>
        /// Bytes are numbered from the least significant end, so index 5 reads word 1, bits 8 to
        /// 15.
        /// </summary>
        public int getByte(int index)
        {
            int word = index/4;
            int offsetInWord = index%4;
            return (data[word] >> 8*offsetInWord) & 255;
        }

        private void fillFrom(int[] words)
        {
            data = new int[length];
            // Example: words {A, B, C} become data {C, B, A}.
            for (int i = length - 1; i >= 0; --i)
            {
                data[length - i - 1] = words[i];
            }
        }

        public bool Equals(LongWord obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.length != length)
            {
                return false;
            }

            for (int i = 0; i < data.Length; i++)
            {
                if (obj.data[i] != data[i])
                {
                    return false;
                }
            }

            return true;
        }


        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != typeof (LongWord))
            {
                return false;
            }

            return Equals((LongWord) obj);
        }

        /// <summary>
        /// Computed on the first call and then returned from hashCode. Example: length 2 with data
        /// {1, 2} gives 2 + 1*397*1 + 2*397*2 = 1987.
        /// </summary>
        public override int GetHashCode()
        {
            if (!hashCode.HasValue)
            {
                hashCode = length;

                for (int i = 0; i < data.Length; ++i)
                {
                    hashCode += data[i].GetHashCode()*397*(i + 1);
                }
            }

            return hashCode.Value;
        }

        public override string ToString()
        {
            var sb = new StringBuilder(data.Length*2);
            // Walks from the top word down and prints each word's bytes high to low. The text
            // therefore reads in the caller's original word order, eight hex digits per word.
            for (int i = data.Length - 1; i >= 0; --i)
            {
                int word = data[i];
                sb.Append(((word >> 24) & 255).ToString("X2"));
                sb.Append(((word >> 16) & 255).ToString("X2"));
                sb.Append(((word >> 8) & 255).ToString("X2"));
                sb.Append(((word) & 255).ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
