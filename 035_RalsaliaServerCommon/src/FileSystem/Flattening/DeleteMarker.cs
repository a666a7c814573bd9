using System.Text;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// Records the files a new layer deletes: each path goes on the layer's deletion list (in the
    /// format DelListReader reads), and a copy already staged in the temp area is dropped.
    /// MarkFinalize closes the list; a list reopened after an interrupted upload is appended to.
    /// Every path is listed, whether or not an older layer holds it: the list is what the layer
    /// deletes, and the layered view looks only for paths it names.
    /// </summary>
    public class DeleteMarker : IDeleteMarker
    {
        private readonly IFileStream deletionListStream;
        private readonly IFileSystem tempFileSystem;

        public DeleteMarker(IFileStream deletionListStream, LayeredFileSystem layeredFileSystem, IFileSystem tempFileSystem)
            : this(deletionListStream, layeredFileSystem, tempFileSystem, false)
        {
        }

        public DeleteMarker(IFileStream deletionListStream, LayeredFileSystem layeredFileSystem, IFileSystem tempFileSystem, bool append)
        {
            this.deletionListStream = deletionListStream;
            this.tempFileSystem = tempFileSystem;
            if (append)
            {
                deletionListStream.Seek(deletionListStream.Length);
            }
        }

        public void MarkFileForDeletion(string path)
        {
            tempFileSystem.DeleteFile(FileProperties.DiskOnly(path));
            WriteRecord(deletionListStream, path);
        }

        public void MarkFinalize()
        {
            WriteEnd(deletionListStream);
        }

        internal static void WriteRecord(IFileStream stream, string path)
        {
            byte[] record = Encoding.UTF8.GetBytes(path + (char)DelListReader.RecordEnd);
            stream.Write(record, 0, record.Length);
        }

        internal static void WriteEnd(IFileStream stream)
        {
            stream.Write(new[] { DelListReader.RecordEnd }, 0, 1);
            stream.Flush();
        }

        public void Dispose()
        {
            deletionListStream.Dispose();
        }
    }
}
