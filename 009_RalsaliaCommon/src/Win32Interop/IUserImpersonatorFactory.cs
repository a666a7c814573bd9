/*
 * Declares a factory that wraps a raw IntPtr token in an ISessionToken and builds an
 * IUserImpersonator from such a token.
 */
using System;

namespace Ralsalia.Common.Win32Interop
{
    public interface IUserImpersonatorFactory 
    {
        IUserImpersonator CreateImpersonator(ISessionToken token);
        ISessionToken CreateSessionToken(IntPtr token);
    }
}
