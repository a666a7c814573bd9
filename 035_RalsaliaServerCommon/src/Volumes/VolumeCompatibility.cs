using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.Management.Server.Services;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// Checks that a storage path supports the file operations the server's volumes rely on, in
    /// a working folder it creates under the path and removes afterwards. Each check has a
    /// severity: a FATAL failure makes the storage unusable, an ERROR or a WARN limits what it
    /// can hold. The checks run when the object is built; Pass is true when no FATAL or ERROR
    /// check failed.
    /// </summary>
    public class VolumeCompatibility : IVolumeCompatibility
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolumeCompatibility));

        private enum Severity
        {
            Warn,
            Error,
            Fatal
        }

        private readonly IFileSystem fileSystem;
        private readonly string workDir;
        private readonly StringBuilder details = new StringBuilder();
        private readonly List<string> errors = new List<string>();
        private int fatalCount;
        private int errorCount;
        private int warnCount;
        private int okCount;

        private readonly TextWriter output;

        public VolumeCompatibility(long mgmtId, string path, IFileSystem rawFileSystem, bool basicTestsOnly)
            : this(mgmtId, path, rawFileSystem, null, basicTestsOnly, true)
        {
        }

        /// <summary>
        /// The NAS compatibility tool's run: every check on the native file system, each result
        /// written to the output as it comes when verbose, then the summary and a recommendation.
        /// Without cleanup the working folder stays.
        /// </summary>
        public VolumeCompatibility(long mgmtId, string path, TextWriter output, IIoThreadPool threadPool, bool verbose, bool cleanup)
            : this(mgmtId, path, new NativeFileSystem(threadPool), verbose ? output : null, false, cleanup)
        {
            output.WriteLine(Details());
            output.WriteLine("Recommendation: {0}", fatalCount > 0 ? "The storage is not suitable for Mirage operations"
                : errorCount + warnCount > 0 ? "The storage is suitable for Mirage operations, limitations may apply"
                : "The storage is suitable for Mirage operations");
        }

        private VolumeCompatibility(long mgmtId, string path, IFileSystem rawFileSystem, TextWriter output, bool basicTestsOnly, bool cleanup)
        {
            fileSystem = rawFileSystem;
            this.output = output;
            workDir = Combine(path, "VolumeCompatibility_" + mgmtId);

            bool ready = Check(Severity.Fatal, "Create working directory", () => fileSystem.CreateDirectory(new FileProperties { path = workDir }));
            if (ready)
            {
                Check(Severity.Fatal, "Write and read back a file", WriteAndReadBack);
                Check(Severity.Fatal, "Rename a file", RenameFile);
                Check(Severity.Fatal, "Rename a directory", RenameDirectory);
                Check(Severity.Fatal, "Delete a file", DeleteFile);
                if (!basicTestsOnly)
                {
                    Check(Severity.Error, "Lock a file range", LockRange);
                    Check(Severity.Warn, "Name variations: long name", () => CreateAndDelete(new string('n', 200)));
                    Check(Severity.Warn, "Name variations: non-ASCII name", () => CreateAndDelete("\u05d0\u00e9\u4e2d"));
                    Check(Severity.Warn, "Name variations: dir with leading space", () => CreateAndDeleteDirectory(" leading"));
                }
                if (cleanup)
                {
                    Check(Severity.Warn, "Clean working directory", () => fileSystem.DeleteDir(new FileProperties { path = workDir }, true));
                }
            }
            details.AppendFormat("Summary: FATAL: {0}, ERROR: {1}, WARN: {2}, OK: {3}", fatalCount, errorCount, warnCount, okCount);
        }

        public bool Pass()
        {
            return fatalCount == 0 && errorCount == 0;
        }

        public string ErrorString()
        {
            return string.Join(Environment.NewLine, errors);
        }

        public string Details()
        {
            return details.ToString();
        }

        private bool Check(Severity severity, string name, Action test)
        {
            try
            {
                test();
                okCount++;
                details.AppendLine("[OK]    " + name);
                if (output != null)
                {
                    output.WriteLine("[OK]    " + name);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Warn(string.Format("Storage check '{0}' failed", name), e);
                switch (severity)
                {
                    case Severity.Fatal:
                        fatalCount++;
                        break;
                    case Severity.Error:
                        errorCount++;
                        break;
                    default:
                        warnCount++;
                        break;
                }
                string line = string.Format("[{0}] {1}: {2}", severity.ToString().ToUpperInvariant(), name, e.Message);
                details.AppendLine(line);
                if (output != null)
                {
                    output.WriteLine(line);
                }
                if (severity != Severity.Warn)
                {
                    errors.Add(line);
                }
                return false;
            }
        }

        private void WriteAndReadBack()
        {
            byte[] data = Encoding.UTF8.GetBytes("volume compatibility check");
            var file = new FileProperties { path = Combine(workDir, "data.bin") };
            using (IFileStream stream = fileSystem.CreateFile(file))
            {
                stream.Write(data, 0, data.Length);
            }
            var read = new byte[data.Length];
            using (IFileStream stream = fileSystem.OpenFileRead(file))
            {
                int count = 0;
                while (count < read.Length)
                {
                    int n = stream.Read(read, count, read.Length - count);
                    if (n == 0) break;
                    count += n;
                }
                if (count != data.Length || Encoding.UTF8.GetString(read) != Encoding.UTF8.GetString(data))
                {
                    throw new IOException("The data read back differs from the data written");
                }
            }
        }

        private void RenameFile()
        {
            var file = new FileProperties { path = Combine(workDir, "rename.src") };
            fileSystem.CreateFile(file).Dispose();
            string target = Combine(workDir, "rename.dst");
            fileSystem.MoveFile(file, target);
            if (!fileSystem.Exists(new FileProperties { path = target }) || fileSystem.Exists(file))
            {
                throw new IOException("The renamed file is not where it was moved to");
            }
        }

        private void RenameDirectory()
        {
            string source = Combine(workDir, "dir.src");
            fileSystem.CreateDirectory(new FileProperties { path = source });
            string target = Combine(workDir, "dir.dst");
            fileSystem.MoveDir(source, target);
            if (!fileSystem.IsDir(target))
            {
                throw new IOException("The renamed directory is not where it was moved to");
            }
        }

        private void DeleteFile()
        {
            var file = new FileProperties { path = Combine(workDir, "delete.me") };
            fileSystem.CreateFile(file).Dispose();
            fileSystem.DeleteFile(file);
            if (fileSystem.Exists(file))
            {
                throw new IOException("The deleted file still exists");
            }
        }

        private void LockRange()
        {
            var file = new FileProperties { path = Combine(workDir, "lock.bin") };
            using (IFileStream stream = fileSystem.CreateFile(file))
            {
                stream.Write(new byte[16], 0, 16);
                stream.Lock(0, 8);
                stream.Unlock(0, 8);
            }
        }

        private void CreateAndDelete(string name)
        {
            var file = new FileProperties { path = Combine(workDir, name) };
            fileSystem.CreateFile(file).Dispose();
            if (!fileSystem.ListFiles(workDir).Contains(name))
            {
                throw new IOException("The file is not listed under its name");
            }
            fileSystem.DeleteFile(file);
        }

        private void CreateAndDeleteDirectory(string name)
        {
            string dir = Combine(workDir, name);
            fileSystem.CreateDirectory(new FileProperties { path = dir });
            if (!fileSystem.ListDirectories(workDir).Contains(name))
            {
                throw new IOException("The directory is not listed under its name");
            }
            fileSystem.DeleteDir(new FileProperties { path = dir }, true);
        }

        private static string Combine(string dir, string name)
        {
            return string.IsNullOrEmpty(dir) ? name : dir.TrimEnd('\\') + @"\" + name;
        }
    }
}
