/*
 * Wraps a started process: wait for it to exit, optionally capturing its output, read its details,
 * or kill it.
 */
using System;

namespace Ralsalia.Desktop.Common
{
    public interface IProcess
    {
        void WaitForExit();

        string WaitForExitWithOutput();

        Int32 ExitCode { get; }

        Int32 Id{ get; }

        String FileName { get; }

        void SafeKill();

        string Arguments { get; }
    }

}
