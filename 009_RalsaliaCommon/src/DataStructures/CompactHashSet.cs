/*
 * Stores entries keyed by their InPlaceSig hash in one array, using open addressing with linear
 * probing. A lookup starts at the hash modulo the array length and walks forward, wrapping to
 * index 0, until it finds the key or an empty slot. Add, lookup and removal all rely on that walk
 * stopping at an empty slot. For that reason RemoveKey re-places the entries that follow a removed
 * one, and Add grows the array once it is 90% full.
 */
using System.Collections.Generic;

using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.DataStructures
{
	public class CompactHashSet<T> where T : ICompactHashEntry
	{
		public const int DefaultInitialSize = 10;
		/// <summary>
		/// Example: with 20 buckets, the add that brings count to 18 triggers Resize, since 18
		/// &gt;= 0.9 * 20.
		/// </summary>
		public const float UsageThreshold = 0.9f;
		/// <summary>
		/// Example: 20 buckets grow to GetPrime(20 + 8), since (int)(0.4 * 20) is 8.
		/// </summary>
		public const float GrowthRatio = 0.4f;

		private T[] buckets;
		private int count;

		public CompactHashSet()
			: this(DefaultInitialSize)
		{
		}

		public CompactHashSet(int initialSize)
		{
			buckets = new T[PrimeHelper.GetPrime(initialSize)];
		}

		public void Add(T info)
		{
			// A key that is already present is overwritten in place and AddToBuckets returns
			// false, so count and resizing are left unchanged.
			if(AddToBuckets(info, buckets))
			{
				++count;
				if(count >= UsageThreshold * buckets.Length)
				{
					Resize();
				}
			}
		}

		public bool ContainsKey(Signature sig)
		{
			return !FindEntry(new InPlaceSig(sig)).IsEmpty;
		}

		public bool TryGetValue(Signature sig, out T info)
		{
			info = FindEntry(new InPlaceSig(sig));
			return !info.IsEmpty;
		}

		public void RemoveKey(Signature sig)
		{
			InPlaceSig sigToRemove = new InPlaceSig(sig);
			// The uint cast keeps a negative hash code from producing a negative index.
			int pos = (int)((uint)sigToRemove.GetHashCode() % buckets.Length);
			T info = buckets[pos];
			int curPos;
			while(!info.IsEmpty)
			{
				if(info.Hash.Equals(sigToRemove))
				{
					buckets[pos] = default(T);
					--count;
					// Re-place the rest of the probe cluster so later entries stay reachable.
					pos = (pos + 1) % buckets.Length;
					// Each moved entry is cleared before it is re-added, so AddToBuckets returns
					// true without changing count, and the entry may land back in its own old
					// slot.
					while(!buckets[pos].IsEmpty)
					{
						T moved = buckets[pos];
						buckets[pos] = default(T);
						AddToBuckets(moved, buckets);
						pos = (pos + 1) % buckets.Length;
					}
					return;
				}

				curPos = ++pos;
				if(curPos == buckets.Length)
				{
					pos = 0;
				}
				info = buckets[pos];
			}
		}

		public System.Collections.Generic.IEnumerable<T> Entries
		{
			get
			{
				foreach(T e in buckets)
				{
					if(!e.IsEmpty)
					{
						yield return e;
					}
				}
			}
		}

		public int Count
		{
			get { return count; }
		}

		private static bool AddToBuckets(T info, T[] buckets)
		{
			InPlaceSig sig = info.Hash;
			int pos = (int)((uint)sig.GetHashCode() % buckets.Length);
			T bucketInfo = buckets[pos];
            while (!bucketInfo.IsEmpty)
            {
				if(bucketInfo.Hash.Equals(sig))
				{
					buckets[pos] = info;
					return false;
				}

                ++pos;
                if (pos == buckets.Length)
                {
					pos = 0;
                }
                bucketInfo = buckets[pos];
			}

			buckets[pos] = info;
			return true;
		}

		private void Resize()
		{
			int newSize = PrimeHelper.GetPrime(buckets.Length + (int)(GrowthRatio * buckets.Length));
			T[] newBuckets = new T[newSize];
			for(int i = 0; i < buckets.Length; ++i)
			{
				T fi = buckets[i];
				if(!fi.IsEmpty)
				{
					AddToBuckets(fi, newBuckets);
				}
			}
			buckets = newBuckets;
		}

		protected T FindEntry(InPlaceSig sig)
		{
			int pos = (int)((uint)sig.GetHashCode() % buckets.Length);
			T info;
			while(!(info = buckets[pos]).IsEmpty)
			{
				if(info.Hash.Equals(sig))
				{
					return info;
				}

				++pos;
				if(pos == buckets.Length)
				{
					pos = 0;
				}
			}
			// An absent key yields default(T), which callers test with IsEmpty.
			return default(T);
		}
	}
}
