/*
 * Names five transition paths, among them default, cancel, failure and RefCvd.
 */
namespace Ralsalia.Server.Common.BackRunner.Tasks {
    public enum MoveStateCode {
        MoveDefaultPath,
        MoveCancelPath,
        MoveNextEntityPath,
        MoveFailurePath,
        MoveRefCvdPath
    }
}
