/*
 * Byte-sized stream kinds numbered 0 to 4, so BlockDiff is 4 here.
 */
using System;

namespace Ralsalia.Net.Client.Upgrade
{
    [Serializable]
    public enum UpgradeStreamType : byte
    {
        FileData,
        FileMeta,
        DirMeta,
        SignatureSetResponse,
        BlockDiff
    }
}
