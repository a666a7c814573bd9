/*
 * Pairs a DesktopState with a flag for whether a download is being verified, storing the state as
 * an int behind a cast.
 */
namespace Ralsalia.Common.SerializedObjects
{
    using System;

    [Serializable]
    public class ContainerServiceStatus
    {
        private int state;

        private bool verifyingDownload;

        /// <summary>
        /// Leaves state at 0, which reads back as the DesktopState with value 0, and leaves
        /// VerifyingDownload false.
        /// </summary>
        public ContainerServiceStatus()
        {
        }

        public ContainerServiceStatus(DesktopState desktopState, bool verifyingDownload)
        {
            this.verifyingDownload = verifyingDownload;
            state = (int)desktopState;
        }

        public virtual DesktopState State
        {
            get { return (DesktopState)this.state; }
            set { this.state = (int)value; }
        }

        public virtual bool VerifyingDownload
        {
            get { return this.verifyingDownload; }
            set { this.verifyingDownload = value; }
        }
    }
}
