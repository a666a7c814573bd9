using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Management.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Takes an uploaded USMT (user state migration tool) into the service files: its files go to
    /// an import folder of their own, the USMT is told by the version of its amd64 scanstate.exe
    /// (UsmtVersionAnalyzer), and on commit the folder becomes
    /// "ServiceFiles\Usmt\&lt;version&gt;" with the manifest of its files on drive C, as devices
    /// download it, and the version is kept in the database.
    /// </summary>
    public class UsmtImporter : IUsmtImporter
    {
        public const string UsmtFolder = "Usmt";
        private const string ServiceFilesFolder = "ServiceFiles";
        private const string ScanState = @"amd64\scanstate.exe";

        private static int lastSessionId;

        private readonly IServerCommonEnvironment environment;
        private readonly Dictionary<int, ImportedFile> files = new Dictionary<int, ImportedFile>();
        private IFileSystem serviceFiles;
        private string importFolder;
        private UsmtStoreObject analyzed;

        private class ImportedFile
        {
            public string Path;
            public IFileStream Stream;
            public SignatureCalc Signature = new SignatureCalc();
            public long Size;
            public Signature DataSignature;
        }

        public UsmtImporter(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        public int SessionId { get; private set; }

        public void Initialize()
        {
            SessionId = Interlocked.Increment(ref lastSessionId);
            serviceFiles = environment.VolumeMounter.MountDedupFileSystem(environment.ServiceFilesVolume);
            importFolder = StringUtils.ConcatPath(ServiceFilesFolder, UsmtFolder, "Import" + SessionId);
            serviceFiles.CreateDirectory(FileProperties.DiskOnly(importFolder));
        }

        public int OpenFile(string path)
        {
            var file = new ImportedFile { Path = path.TrimStart('\\') };
            file.Stream = serviceFiles.CreateFile(new FileProperties { path = StringUtils.ConcatPath(importFolder, file.Path), type = FileType.PlainData });
            int fileId = files.Count + 1;
            files.Add(fileId, file);
            return fileId;
        }

        public void WriteData(int fileId, byte[] data, bool isLast)
        {
            ImportedFile file = files[fileId];
            file.Stream.Write(data, 0, data.Length);
            file.Signature.ProcessBlock(data, 0, data.Length);
            file.Size += data.Length;
            if (isLast)
            {
                file.Stream.Dispose();
                file.Stream = null;
                file.DataSignature = file.Signature.FinishCalculation();
                file.Signature.Dispose();
            }
        }

        /// <summary>
        /// The USMT of the imported files, which must hold its required files.
        /// </summary>
        public UsmtStoreObject AnalyzeAndValidateUsmt()
        {
            foreach (string required in ManagementConstants.UsmtRequiredFiles)
            {
                if (!files.Values.Any(f => f.Stream == null && f.Path.Equals(required, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException("Required file was not imported: " + required);
                }
            }
            string local = System.IO.Path.GetTempFileName();
            try
            {
                using (IFileStream input = serviceFiles.OpenFileRead(new FileProperties { path = StringUtils.ConcatPath(importFolder, ScanState), type = FileType.PlainData }))
                using (FileStream output = File.Create(local))
                {
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                    }
                }
                analyzed = Analyze(local);
                return analyzed;
            }
            finally
            {
                File.Delete(local);
            }
        }

        /// <summary>
        /// The USMT of a folder of this machine.
        /// </summary>
        public UsmtStoreObject AnalyzeAndValidateUsmt(string location, string relativePath)
        {
            string folder = System.IO.Path.Combine(location, relativePath);
            foreach (string required in ManagementConstants.UsmtRequiredFiles)
            {
                if (!File.Exists(System.IO.Path.Combine(folder, required)))
                {
                    throw new InvalidDataException("Required file does not exist: " + System.IO.Path.Combine(folder, required));
                }
            }
            return Analyze(System.IO.Path.Combine(folder, ScanState));
        }

        /// <summary>
        /// The version of the amd64 scanstate.exe tells the USMT and the systems it migrates.
        /// </summary>
        private static UsmtStoreObject Analyze(string scanState)
        {
            FileVersionInfoWrapper info = FileVersionInfoWrapper.GetVersionInfo(scanState);
            UsmtVersionAnalyzer.UsmtVersion version = UsmtVersionAnalyzer.AnalyzeVersion(info);
            var usmt = new UsmtStoreObject { Version = version.UserVersion, BinariesVersion = info.ProductVersion.ToString() };
            usmt.SetSupportedOsVersions(version.SupportedOses.Distinct());
            return usmt;
        }

        public void Commit()
        {
            if (analyzed == null)
            {
                AnalyzeAndValidateUsmt();
            }
            string logicalId = StringUtils.ConcatPath(UsmtFolder, analyzed.BinariesVersion);
            string target = StringUtils.ConcatPath(ServiceFilesFolder, logicalId);
            if (serviceFiles.IsDir(target))
            {
                serviceFiles.DeleteDir(FileProperties.DiskOnly(target), true);
            }
            serviceFiles.MoveDir(importFolder, target);

            var manifest = new Manifest();
            VolumeEntry volume = manifest.AddVolume("C");
            foreach (ImportedFile file in files.Values)
            {
                ManifestNode folder = volume;
                string[] parts = file.Path.Split('\\');
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    folder = folder.GetEntry(parts[i]) ?? folder.AddDirectoryEntry(parts[i]);
                }
                FileEntry entry = folder.AddFileEntry(parts[parts.Length - 1]);
                entry.Size = file.Size;
                entry.DataSignature = file.DataSignature;
            }
            manifest.SignManifest();
            ManifestUtils.WriteManifest(manifest, serviceFiles, StringUtils.ConcatPath(target, "manifest"));

            analyzed.Path = logicalId;
            environment.Storage.RunUpdate(s => environment.CommonStorageOperations.AddOrOverrideUsmtVersion(s, analyzed));
        }

        /// <summary>
        /// Closes what is still open and removes the import folder where it was not committed.
        /// </summary>
        public void Dispose()
        {
            foreach (ImportedFile file in files.Values.Where(f => f.Stream != null))
            {
                file.Stream.Dispose();
                file.Signature.Dispose();
            }
            if (serviceFiles != null && serviceFiles.IsDir(importFolder))
            {
                serviceFiles.DeleteDir(FileProperties.DiskOnly(importFolder), true);
            }
        }
    }
}
