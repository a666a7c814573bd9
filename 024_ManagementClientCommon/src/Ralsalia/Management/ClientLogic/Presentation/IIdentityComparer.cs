/*
 * Contract for deciding whether two elements share an identity, with a 64-bit hash.
 */
using System;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public interface IIdentityComparer<T>
    {
        bool Equals(T x, T y);

        Int64 GetHashCode(T obj);
    }
}
