/*
 * Lists integrity modes: check only, or fix for restore or for upload, either as needed or
 * proactively.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    public enum CvdIntegrityMode
    {
        CheckOnly,
        FixForRestore,
        FixForUpload,
        ProactiveFixForRestore,
        ProactiveFixForUpload
    }
}
