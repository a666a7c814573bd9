namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// Kinds of file system operations counted in IOPS statistics.
    /// </summary>
    public enum IopsStatTypes : byte
    {
        /// <summary>
        /// The explicit values 0 through 15 must fit in the byte backing type; a value above 255
        /// would not compile.
        /// </summary>
        OpenFile = 0,
        MoveFile = 1,
        MoveDir = 2,
        DeleteFile = 3,
        CloseFile = 4,
        FileAttributes = 5,
        DeleteDir = 6,
        ReadFile = 7,
        WriteFile = 8,
        CreateDir = 9,
        CopyFile = 10,
        EnumerateDir = 11,
        LockFile = 12,
        Flush = 13,
        ReadBytes = 14,
        WriteBytes = 15,
    }
}
