/*
 * Two string predicate delegates plus an operation enum. Its first nine members take the implicit
 * values 0 through 8, and its boot-record members are pinned to consecutive explicit values.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public delegate bool InPlaceMetaDataPredicate(string path);
    public delegate bool ShouldNotDeletePredicate(string translatedPath);

    public enum PivotOperation
    {
        MoveFile,
        MoveDirectory,
        Delete,
        CopyFileAttributes,
        MakeHardLink,
        ForceShortName,
        MoveReparseDirectory,         
        IrreplaceableMoveFile,
        OperationEvictAndMoveFile,

        /// <summary>
        /// Explicit values 0x1335 through 0x1339, which all fit in 16 bits; a member appended after
        /// OperationEvictAndMoveFile would take 9, so it cannot collide with these.
        /// </summary>
        ForceXpBootRecords      = 0x1335,
        ForceVistaBootRecords   = 0x1336,
        ForceWin7BootRecords    = 0x1337,
        ForceWin8BootRecords    = 0x1338,
        ForceWin10BootRecords   = 0x1339
    }
}
