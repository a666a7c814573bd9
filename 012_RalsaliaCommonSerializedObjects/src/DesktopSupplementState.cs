/*
 * Lists supplementary desktop phases in declaration order from None at 0 to PROVISIONING_DONE at
 * 9; inserting a member shifts the numbers after it.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    public enum DesktopSupplementState
    {
        None,
        StructureScan,
        HardLinkScan,
        SignatureScan,
        Calculating,
        ApplyDelta,
        RegistryMerge,
        ApplyHardLinks,
        PreCommitShims,
        PROVISIONING_DONE
    }
}
