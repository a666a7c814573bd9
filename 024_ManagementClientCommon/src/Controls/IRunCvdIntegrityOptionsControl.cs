/*
 * Integrity-check options view that takes a title and returns the chosen CvdIntegrityMode.
 */
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Controls
{
    public interface IRunCvdIntegrityOptionsControl
    {
        void Init(string title);

        CvdIntegrityMode RestoreMode { get; }
    }
}
