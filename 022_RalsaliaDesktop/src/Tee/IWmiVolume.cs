/*
 * Disposable volume view with a drive letter and file system, and a Format call that takes three
 * flags.
 */
using System;

namespace Ralsalia.Desktop.Tee
{
    public interface IWmiVolume : IDisposable
    {
        char DriveLetter { get; }
        String FileSystem { get; }
        void Format(bool isFull, bool isForce, bool isShortNamesSupported);
    }
}
