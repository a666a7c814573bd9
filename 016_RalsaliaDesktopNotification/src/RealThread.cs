using System.Threading;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification
{
    public class RealThread : IThread
    {
        private readonly Thread thread;

        public RealThread(ThreadStart func, bool isBackground)
        {
            thread = new Thread(func) { IsBackground = isBackground };
        }

        public void Start()
        {
            thread.Start();
        }

        public void Join()
        {
            thread.Join();
        }

        public bool Join(int millisecondsTimeout)
        {
            return thread.Join(millisecondsTimeout);
        }
    }
}
