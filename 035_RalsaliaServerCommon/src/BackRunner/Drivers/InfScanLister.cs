using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.BackRunner.Scanners;

namespace Ralsalia.Server.Common.BackRunner.Drivers
{
    /// <summary>
    /// Lists a driver source's folders and its driver setup (.inf) files, nothing else.
    /// </summary>
    public class InfScanLister : IScanLister
    {
        private readonly IReadOnlyFileSystem fileSystem;
        private readonly string sourceRoot;

        public InfScanLister(IReadOnlyFileSystem fileSystem, string sourceRoot)
        {
            this.fileSystem = fileSystem;
            this.sourceRoot = sourceRoot;
        }

        public static bool IsInf(string name)
        {
            return name.EndsWith(".inf", StringComparison.OrdinalIgnoreCase);
        }

        public IEnumerable<FileEntryInfo> EnumerateEntries(string path)
        {
            return fileSystem.EnumerateDirectoryContents(path).Where(e => e.IsDir || IsInf(e.Name)).ToList();
        }

        public override string ToString()
        {
            return "inf files under " + sourceRoot;
        }
    }
}
