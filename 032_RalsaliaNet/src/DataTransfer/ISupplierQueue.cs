/*
 * Disposable queue of SuppliedStreamInfo that supports peek, dequeue and shuffle.
 */
using System;

namespace Ralsalia.Net.DataTransfer
{
    public interface ISupplierQueue : IDisposable
    {
        SuppliedStreamInfo Peek();

        void Dequeue();

        void Shuffle();
    }
}
