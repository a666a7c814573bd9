/*
 * Implements the impersonator contract with empty methods, so callers can run impersonate, undo
 * and dispose sequences without the thread's Windows identity ever changing.
 */
using System;

namespace Ralsalia.Common.Win32Interop
{
    public class DummyUserImpersonator : IUserImpersonator
    {
        #region Implementation of IUserImpersonator

        public void Impersonate()
        {
        }

        public void Undo()
        {
        }

        #endregion Implementation of IUserImpersonator

        #region Implementation of IDisposable

        public void Dispose()
        {
        }

        #endregion Implementation of IDisposable
    }
}
