/*
 * Declares an activity check, a callback registration for input idle, and Abort with a graceful
 * flag.
 */
using System;

namespace Ralsalia.Desktop.Service
{
    public interface IMotionDetector
    {
        bool IsActive();
        void RegisterOnInputIdle(Action callback);
        void Abort(bool graceful);
    }
}
