using System;

namespace Ralsalia.Common.FileSystem
{
    public enum FileType
    {
        PlainData,
        MetaData,
        DiskOnlyData,
        // A file kept beside the manifest, such as cvd.info, read from disk as it was written.
        MANIFEST_FILE = DiskOnlyData
    }

    /// <summary>
    /// Combine values with bitwise OR. Each name maps to bits so several hints can be passed
    /// together.
    /// </summary>
    [Flags]
    public enum FileStreamFlags
    {
        None                    = 0x000,
        RandomAccess            = 0x001,  // position will be set prior to operation
        Sequential              = 0x002,  // advanced caching is useful
        NonSis                  = 0x004,  // do not save a merged file to the virtual disk. If the file is merged intermittendly avoids an update of the file SIS.
        Synchronous             = 0x008,  // saves a FlushFileBuffer call - will have to wait for the write to hit the media. (performance impact)
        DiffFile                = 0x010,  // for reducing the number of diff files being created
        /// <summary>
        /// Contains the DiffFile bit (0x010) plus 0x020. HasFlag(DiffFile) is therefore also true
        /// for DiffFileBase. To test for DiffFileBase, compare both bits, for example (flags &amp;
        /// DiffFileBase) == DiffFileBase.
        /// </summary>
        DiffFileBase            = 0x030,  // refers to the base to my diff file. Triggers an absent file resolution request before creating the file.
        Cache                   = 0x040,  // Signals that the operation is performed on a specific backup.  
        NullStream              = 0x080,  // Stream will act as a DEVNULL like special device.
        /// <summary>
        /// Set alone, with no comment describing it. It does not overlap any other bit.
        /// </summary>
        DoNotWriteToDisk        = 0x100,
        Trunc                   = 0x200,
        Overwrite               = 0x400,
        Exclusive               = 0x800,
        CREATE_ALWAYS           = 0x1000,
        DeleteOnClose           = 0x2000,
        HintDeleteOnClose       = 0x4000,
        HintNotSaving           = 0x8000,
        Gen2NonSis              = 0x10000,
        PartialDiff             = 0x20000,
        PartialSuccess          = 0x40000,
        AsyncIoFlag             = 0x80000,  // the stream is opened for asynchronous (overlapped) I/O
    }

    // --------------------------------
    //   Async I/O Delegates
    // --------------------------------

    public delegate void FileIoEventHandler(IFileStream source, IoStatus status, byte[] buffer, int byteCount, object cookie);

    /// <summary>
    /// The result maps each requested file to a per-file outcome, so one callback reports a whole
    /// batch.
    /// </summary>
    public delegate void OnExistsActionComplete(System.Collections.Generic.IDictionary<FileProperties, bool> results);
    public delegate void OnWriteActionComplete(System.Collections.Generic.IDictionary<FileProperties, bool> results);
    public delegate void OnReadActionComplete(System.Collections.Generic.IDictionary<FileProperties, byte[]> results);
}
