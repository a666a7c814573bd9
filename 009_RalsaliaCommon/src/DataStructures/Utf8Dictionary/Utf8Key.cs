/*
 * Stores a string key as UTF-8 bytes plus a hash computed once with an ordinal comparer, which is
 * case-sensitive or case-insensitive. Equality first rejects keys whose hash or byte length
 * differs, then decodes both keys and compares them with the left key's comparer.
 */
using System;
using System.Text;

namespace Ralsalia.Common.DataStructures.Utf8Dictionary {
    public struct Utf8Key {
        static readonly System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

        readonly byte[]    key;
        readonly int       hash;
        readonly bool      isCaseSensitive;

        
        /// <summary>
        /// Keys built with this constructor compare case-sensitively.
        /// </summary>
        public Utf8Key(String keyString)
            : this(keyString, true)
        {}

        public Utf8Key(String keyString, bool caseSensitive) {
            this.isCaseSensitive = caseSensitive;
            this.key             = encoding.GetBytes(keyString);
            // The hash comes from the original string with the same comparer Equals uses, so keys
            // that compare equal under that comparer share a hash.
            this.hash            = GetStringComparer(this.isCaseSensitive).GetHashCode(keyString);
        }

        private static System.StringComparer GetStringComparer(bool caseSensitive)
        {
            if (!caseSensitive) {
                return System.StringComparer.OrdinalIgnoreCase;
            }
            return System.StringComparer.Ordinal;
        }

        public override string ToString() {
            return encoding.GetString(key);
        }

        public override int GetHashCode() {
            return this.hash;
        }

        public override bool Equals(object obj) {
            if (null == obj) {
                return false;
            }
            if (!(obj is Utf8Key)) {
                return false;
            }
            Utf8Key another = (Utf8Key)obj;
            // These cheap integer checks run before both byte arrays are decoded back into
            // strings.
            if (this.hash != another.hash || this.key.Length != another.key.Length) {
                return false;
            }

            // faster version: only when hashes are equal
            return GetStringComparer(this.isCaseSensitive).Equals(this.ToString(), another.ToString());
        }
    }
}
