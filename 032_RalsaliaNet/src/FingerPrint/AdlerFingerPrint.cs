using System;
using System.Collections.Generic;

namespace Ralsalia.Net.FingerPrint
{
	/// <summary>
	///   Adler32 fingerprint calculator.
	/// </summary>
	public class AdlerFingerPrint : IFingerPrint
	{
		private const int WindowSize = 48;
		private const uint ModAdler = 65521;

		private static readonly uint[] masks;
		private uint value;

		/// <summary>
		/// The sliding window cursor.
		/// </summary>
		private int windowCursor;

		/// <summary>
		/// Initializes the <see cref="AdlerFingerPrint" /> class.
		///   Fill the breakpoint masks
		/// </summary>
		static AdlerFingerPrint()
		{
			// masks[j] has its low j+1 bits set: masks[0] = 1, masks[3] = 0xF, masks[31] =
			// 0xFFFFFFFF.
			masks = new uint[32];

			uint mask = 0;

			for (int j = 0; j < masks.Length; j++)
			{
				mask = (mask << 1) | 1;
				masks[j] = mask;
			}
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="AdlerFingerPrint" /> class from the data
		///   size WINDOW_SIZE found in given byte array
		/// </summary>
		public AdlerFingerPrint(IList<byte> data) : this(data, 0, data.Count)
		{
		}

		/// <summary>
		///   The window bytes
		/// </summary>
		private byte[] windowBytes = new byte[WindowSize];

		/// <summary>
		/// Initializes a new instance of the <see cref="AdlerFingerPrint" /> class.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="length">The length.</param>
		public AdlerFingerPrint(IList<byte> data, int offset, int length)
		{
			uint a = 1;
			uint b = 0;

			// Only the last 48 bytes of the range are hashed; length must be at least WindowSize,
			// or the index goes negative.
			int start = offset + length - WindowSize;

			for (int i = start; i < start + WindowSize; i++)
			{
				a = (a + UintValue(data[i]))%ModAdler;
				b = (b + a)%ModAdler;
				windowBytes[i - start] = data[i];
			}

			this.value = (b << 16) | a;
		}

		/// <summary>
		///   Rolls to the next window adding the next byte and removing the first byte
		/// </summary>
		/// <param name="nextByte"> The next byte.</param>
		public void Roll(byte nextByte)
		{
			// a is held in the low 16 bits and b in the high 16 bits.
			uint a = this.value & 0xffff;
			uint b = this.value >> 16;

			// remove the first byte of the window
			byte firstByte = this.windowBytes[this.windowCursor];

			// Removing byte x is done by adding (ModAdler - x), so the unsigned value never drops
			// below zero.
			uint negFirstByte = ModAdler - firstByte;
			a = SimpleMod((a + negFirstByte), ModAdler);
			// Removes the outgoing byte's 48 contributions to b, plus 1 for the initial a = 1;
			// ModAdler is added so the total stays positive before the modulo.
			uint negNumBytesTimesFirstByte = ModAdler + WindowSize*negFirstByte - 1;
			b = (b + negNumBytesTimesFirstByte)%ModAdler;

			// add the new byte to the window
			a = SimpleMod(a + nextByte, ModAdler);
			b = SimpleMod(b + a, ModAdler);

			this.windowBytes[this.windowCursor++] = nextByte;
			// windowCursor points at the oldest byte, which is the one the next Roll removes.
			this.windowCursor = (this.windowCursor == WindowSize) ? 0 : this.windowCursor;

			// set the new checksum
			this.value = (b << 16) + a;
		}

		/// <summary>
		///   Checks if the breakpoint matches the calculated checksum using the given mask
		/// </summary>
		public bool MatchesBreakpoint(long breakpoint, int nbits)
		{
			uint mask = masks[nbits];
			uint b = this.value & mask;
			uint t = (uint)(breakpoint & mask);

			return b == t;
		}

		/// <summary>
		///   Indicates whether the current object is equal to another object of the same type.
		/// </summary>
		/// <returns>
		///   true if the current object is equal to the <paramref name="obj" /> parameter; otherwise, false.
		/// </returns>
		/// <param name="obj">An object to compare with this object.</param>
		public bool Equals(AdlerFingerPrint obj)
		{
			if (ReferenceEquals(null, obj))
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			return obj.value == this.value;
		}

		/// <summary>
		///   Determines whether the specified <see cref="Object" /> is equal to the current <see cref="Object" />.
		/// </summary>
		/// <returns>
		///   true if the specified <see cref="Object" /> is equal to the current <see cref="Object" /> otherwise, false.
		/// </returns>
		/// <param name="obj">The <see cref="Object" /> to compare with the current <see cref="Object" />. </param>
		/// <filterpriority>2</filterpriority>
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

			if (obj.GetType() != typeof(AdlerFingerPrint))
			{
				return false;
			}

			return this.Equals((AdlerFingerPrint)obj);
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns> A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. </returns>
		/// <filterpriority>2</filterpriority>
		public override int GetHashCode()
		{
			return value.GetHashCode();
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return value.ToString();
		}

		/// <summary>
		///   Returns the unsigned integer value of a byte
		/// </summary>
		private static uint UintValue(byte bval)
		{
			return (uint)(bval & 0xFF);
		}

		/// <summary>
		///   Performs the mod operation as defined in the algorithm using minus operations.
		/// </summary>
		private static uint SimpleMod(uint num, uint mod)
		{
			uint r = num;

			while (r >= mod)
			{
				r -= mod;
			}

			return r;
		}
	}
}
