/*
 * Declares a disposable impersonator with Impersonate and a matching Undo.
 */
using System;

namespace Ralsalia.Common.Win32Interop
{
    public interface IUserImpersonator : IDisposable
    {
        void Impersonate();
        void Undo();
    }
}
