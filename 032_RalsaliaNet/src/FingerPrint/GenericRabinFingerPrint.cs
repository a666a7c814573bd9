/*
 * Computes a polynomial fingerprint over the final MinBlockSize bytes of a block, in arithmetic
 * modulo a fixed polynomial held in two 32-bit words. The static constructor precomputes four
 * 256-entry tables, so the instance constructor can fold in four bytes per step using only lookups
 * and XORs. It also builds low-bit masks. The result is read whole through getData or as its low
 * bits through getLastNBits, and equality and hashing look only at the fingerprint value.
 */
using Ralsalia.Common;
using Ralsalia.Net.ChunkStore;
using System.Collections.Generic;

namespace Ralsalia.Net.FingerPrint
{
	public class GenericRabinFingerPrint
	{
		#region Statics

		/// <summary>
		/// The constructor reads exactly this many trailing bytes, four at a time; a block shorter
		/// than this indexes out of range.
		/// </summary>
		public const int MinBlockSize = 48;

		private static readonly int[] zeroLongWord = new[] {0, 0};
		private static readonly int[] polyLongWord = new[] {unchecked((int) 0xbfe6b8a5), unchecked((int) 0xbf378d83)};

		private static readonly LongWord Pt = new LongWord(polyLongWord);
		private static readonly LongWord[] TA = new LongWord[256];
		private static readonly LongWord[] TB = new LongWord[256];
		private static readonly LongWord[] TC = new LongWord[256];
		private static readonly LongWord[] TD = new LongWord[256];


		private static readonly int[] masks = new int[32];


		static GenericRabinFingerPrint()
		{
			int i;
			for (i = 0; i < 256; i++)
			{
				TD[i] = new LongWord(zeroLongWord);
				// Entry i puts byte i in the top byte of the highest word and multiplies by x^8
				// modulo the polynomial; TC, TB and TA repeat the step for shifts of 16, 24 and 32
				// bits.
				TD[i].setWord(Pt.Length - 1, i << 24);
				multiT8(TD[i], Pt);

				TC[i] = new LongWord(TD[i]);
				multiT8(TC[i], Pt);

				TB[i] = new LongWord(TC[i]);
				multiT8(TB[i], Pt);

				TA[i] = new LongWord(TB[i]);
				multiT8(TA[i], Pt);
			}

			int mask = 0;
			for (i = 0; i < masks.Length; i++)
			{
				// masks[n] has the lowest n+1 bits set, for example masks[3] is 0xF.
				mask = (mask << 1) | 1;
				masks[i] = mask;
			}
		}

		private static void multiT8(LongWord lword, LongWord P)
		{
			bool lastBit;
			for (int i = 0; i < 8; i++)
			{
				// The top bit is tested before the shift; if it was set, the polynomial is XORed
				// in to reduce the overflow.
				lastBit = ((lword.getWord(lword.Length - 1) & 0x80000000L) == 0x80000000);
				lword.leftShift(1);
				if (lastBit)
				{
					for (int j = 0; j < lword.Length; j++)
					{
						lword.xor(j, P.getWord(j));
					}
				}
			}
		}

		#endregion

		#region Members

		private readonly LongWord fp = new LongWord(zeroLongWord);
		private byte[] windowBytes = new byte[MinBlockSize];

		#endregion

		#region Ctor

		public GenericRabinFingerPrint(IList<byte> block)
		{
			// Fingerprint & window initialization
			int offset = block.Count - MinBlockSize;
			for (int i = offset; i < block.Count; i += 4)
			{
				int Ti = block[i] & 0xff;
				int Tj = block[i + 1] & 0xff;
				int Tk = (block[i + 2] & 0xff);
				int Tl = (block[i + 3] & 0xff);

				// process k
				int fPTi = (fp.getWord(fp.Length - 1) >> 24) & 0xff;
				int fPTj = (fp.getWord(fp.Length - 1) >> 16) & 0xff;
				int fPTk = (fp.getWord(fp.Length - 1) >> 8) & 0xff;
				int fPTl = fp.getWord(fp.Length - 1) & 0xff;

				int partialWord = ((Ti << 8) | Tj) << 8 | Tk;
				int inputWord = partialWord << 8 | Tl;

				// highest index in the LongWord
				for (int j = fp.Length - 1; j >= 0; j--)
				{
					// Each word moves up one place and the lowest takes the four input bytes, with
					// the tables' reduction of the shifted-out bytes XORed in.
					int tempFPJ = j == 0 ? inputWord : fp.getWord(j - 1);
					fp.setWord(j, tempFPJ ^ TA[fPTi].getWord(j) ^ TB[fPTj].getWord(j) ^ TC[fPTk].getWord(j) ^ TD[fPTl].getWord(j));
				}

				// Populate window
				windowBytes[i - offset] = block[i];
				windowBytes[i - offset + 1] = block[i + 1];
				windowBytes[i - offset + 2] = block[i + 2];
				windowBytes[i - offset + 3] = block[i + 3];
			}
		}

		#endregion

		#region Implementation

		public LongWord getData()
		{
			return new LongWord(fp);
		}


		public int getLastNBits(int nbits)
		{
			// Only the lowest word is masked, so nbits must be below 32.
			return fp.getWord(0) & masks[nbits];
		}

		#endregion

		#region Equality

		public bool Equals(GenericRabinFingerPrint obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			return Equals(obj.fp, fp);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof (GenericRabinFingerPrint)) return false;
			return Equals((GenericRabinFingerPrint) obj);
		}

		public override int GetHashCode()
		{
			return (fp != null ? fp.GetHashCode() : 0);
		}

		#endregion

		public override string ToString()
		{
			return fp.ToString();
		}
	}
}
