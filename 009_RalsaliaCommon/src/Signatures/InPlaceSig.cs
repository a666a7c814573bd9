/*
 * Holds a signature as two long halves copied from Signature, compared by value and turned back
 * into a Signature with ToSignature.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.Signatures
{
    public struct InPlaceSig
    {
        private readonly long high;
        private readonly long low;

        public InPlaceSig(Signature copy)
        {
            this.high = copy.High;
            this.low = copy.Low;
        }

        public bool Equals(InPlaceSig obj)
        {
            return this.high == obj.high && this.low == obj.low;
        }

        public override bool Equals(object obj)
        {
            // Only a boxed InPlaceSig passes; any other type, Signature included, gives false.
            if (obj == null || obj.GetType() != typeof(InPlaceSig))
                return false;
            return this.Equals((InPlaceSig)obj);
        }

        public static bool operator == (InPlaceSig a, InPlaceSig b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(InPlaceSig a, InPlaceSig b)
        {
            return !a.Equals(b);
        }

        public override int GetHashCode()
        {
            // Uses only the top 32 bits of high, so signatures that differ only in low or in the
            // lower half of high share a hash; for example high 0x100000000 hashes to 1.
            return (int)(high >> 32);
        }

        public Signature ToSignature()
        {
            return new Signature(this.high, this.low);
        }

        public bool IsEmpty
        {
            get
            {
                return this.high == 0 && this.low == 0;
            }
        }
    }
}
