/*
 * Declares a disposable session token that exposes the access token as a SafeFileHandle, along
 * with settable admin mode, user name and last search string.
 */
using Microsoft.Win32.SafeHandles;
using System;

namespace Ralsalia.Common.Win32Interop
{
    public interface ISessionToken : IDisposable
    {
        SafeFileHandle AccessTokenHandle { get; }
        bool AdminMode { get; set; }
        string Username { get; set; }
        string LastSearchString { get; set; }
    }
}
