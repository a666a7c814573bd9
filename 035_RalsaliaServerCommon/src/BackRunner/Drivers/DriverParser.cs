using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.BackRunner.Drivers
{
    /// <summary>
    /// Reads a driver's setup (.inf) file into a driver of the library: its class, provider,
    /// version, date, platforms, hardware ids and catalogs. The setup file is read from a local
    /// copy, since the parser reads local files only.
    /// </summary>
    public class DriverParser
    {
        private readonly IInfParser infParser;
        private readonly IReadOnlyFileSystem fileSystem;

        public DriverParser(IInfParser infParser, IReadOnlyFileSystem fileSystem)
        {
            this.infParser = infParser;
            this.fileSystem = fileSystem;
        }

        public Driver Parse(string infPath)
        {
            string localPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".inf");
            try
            {
                using (IFileStream source = fileSystem.OpenFileRead(FileProperties.DiskOnly(infPath)))
                using (var target = File.Create(localPath))
                {
                    if (source == null)
                    {
                        throw new FileNotFoundException("Driver setup file not found", infPath);
                    }
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, read);
                    }
                }
                InfInfo info = infParser.Parse(localPath);
                return new Driver
                {
                    InfFileName = StringUtils.GetFileName(infPath),
                    ClassGuid = info.ClassGUID,
                    ClassName = info.ClassName,
                    Provider = info.Provider,
                    Version = info.Version,
                    Date = info.Date == DateTime.MinValue ? (DateTime?)null : info.Date,
                    BootCritical = info.BootCriticalSpecified ? info.BootCritical : (bool?)null,
                    Platforms = Join(info.Platforms),
                    PnpIds = Join(info.PnpIds),
                    Catalogs = Join(info.Catalogs),
                    Enabled = true
                };
            }
            finally
            {
                File.Delete(localPath);
            }
        }

        private static string Join(string[] values)
        {
            return values == null ? null : string.Join(";", values);
        }
    }
}
