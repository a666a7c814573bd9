namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Implement ILookupTable using Dictionaries
    /// </summary>
    /// <typeparam name="T">The key type</typeparam>
    public class DictionaryBasedLookupTable<T> : ILookupTable<T> where T : IEquatable<T>
    {
        /// <summary>
        /// Stores the Lookup Table values
        /// </summary>
        private readonly IDictionary<T, int> lookupTable = new Dictionary<T, int>();
        /// <summary>
        /// Stores the reverse lookup Table values
        /// </summary>
        private readonly IDictionary<int, T> reverseTable = new Dictionary<int, T>();
        
        /// <summary>
        /// Insert an entry and get its lookup id
        /// </summary>
        /// <returns></returns>
        public int Insert(T key)
        {
            // Ids start at 1 and are dense, so GetKey can range-check against Count. The value 0
            // stays free, and ProxiedInt31 treats 0 as empty.
            int retVal = this.lookupTable.Count + 1;

            if (this.lookupTable.ContainsKey(key))
            {
                retVal = this.lookupTable[key];
            }
            else
            {
                this.lookupTable.Add(key, retVal);
                this.reverseTable.Add(retVal, key);
            }

            return retVal;
        }

        /// <summary>
        /// Same as insert, TryInsert is used to be more descriptive when searching for values
        /// </summary>
        /// <param name="key">The value to lookup :-)</param>
        /// <returns>The location of the key in the Lookup table</returns>
        public int GetValue(T key)
        {
            // Looking up an unknown key inserts it and returns a new id; this never fails.
            return TryInsert(key);
        }

        /// <summary>
        /// Get the key based on its value in the lookup table
        /// </summary>
        /// <param name="value">The identifier in the table</param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public T GetKey(int value)
        {
            if (value <= 0 || value > this.lookupTable.Count)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            return this.reverseTable[value];
        }

        /// <summary>
        /// Used in the get method, to hold a descriptive name.
        /// </summary>
        /// <param name="key">The thing to lookup</param>
        /// <returns>Its key</returns>
        private int TryInsert(T key)
        {
            return Insert(key);
        }
    }
}
