namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// Tests of file stream hints. DiffFileBase holds the DiffFile bit, so a diff base is also a
    /// diff file.
    /// </summary>
    public static class FileStreamUtils
    {
        public static bool IsTypeOf(FileStreamFlags hints, FileStreamFlags type)
        {
            return (hints & type) == type;
        }

        public static bool IsDiffFile(FileStreamFlags hints)
        {
            return IsTypeOf(hints, FileStreamFlags.DiffFile);
        }

        public static bool IsDiffBase(FileStreamFlags hints)
        {
            return IsTypeOf(hints, FileStreamFlags.DiffFileBase);
        }

        public static bool IsDiffFile(IFileStream stream)
        {
            return IsDiffFile(stream.GetHints());
        }

        public static bool IsDiffBase(IFileStream stream)
        {
            return IsDiffBase(stream.GetHints());
        }
    }
}
