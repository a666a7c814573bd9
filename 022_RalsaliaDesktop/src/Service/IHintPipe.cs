/*
 * Declares a disposable pipe that connects to a named port and announces several process ids; the
 * primary one takes no id argument. Hints are gathered with GetAllMessages and checked with
 * Overflowed. Collecting can be started and stopped, a data directory locked and unlocked, and
 * service start announced.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public interface IHintPipe : IDisposable
    {
        void Connect(string portName);
        void AnnouncePrimaryPid();
        void AnnounceSecondaryPid(int pid);
        void AnnounceTertiaryPid(int pid);
        void AnnounceLsassPid(int pid);
        void AnnounceAuxiliaryPid(int pid);
        ICollection<Hint> GetAllMessages();
        bool Overflowed();
        void StopCollecting();
        void StartCollecting();

        void LockDataDirectory();
        void UnlockDataDirectory();

        void AnnounceServiceStarted();
    }
}
