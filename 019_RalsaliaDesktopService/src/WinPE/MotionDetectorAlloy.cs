/*
 * Motion detector for the WinPE build that never reports activity. It has no worker thread, so a
 * registered idle callback runs on the next CheckInputActivity call and is then cleared.
 */
using System;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class MotionDetectorAlloy : IMotionDetector
    {
        private Action onInputIdleAction;

        public bool IsActive()
        {
            return false;
        }

	    public void RegisterOnInputIdle(Action callback)
	    {
            onInputIdleAction = callback;
	    }

	    public void Abort(bool graceful)
	    {
	    }

	    public void CheckInputActivity()
	    {
            if (onInputIdleAction == null)
            {
                return;
            }
            onInputIdleAction.Invoke();
            onInputIdleAction = null;
	    }
    }
}
