/*
 * Extends the VSS file system with a case-insensitive table of registered paths. A registered path
 * resolves to its stored translation, and any other path falls through to the snapshot path from
 * the base class. Registering a path again overwrites its earlier entry.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Desktop.Service
{
    public class HybridFileSystem : VssFileSystem, IHybridFileSystem
    {
        private Dictionary<string, string> pathTranslator;

        public HybridFileSystem(INativeFileOpener nativeFileOpener)
            : base(nativeFileOpener)
        {
            pathTranslator = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public void RegisterNativeFile(string path)
        {
            // The one-argument form maps a path to itself.
            RegisterNativeFile(path, path);
        }

        public void RegisterNativeFile(string path, string translatedPath)
        {
            pathTranslator[path] = translatedPath;
        }

        protected override string RealPath(string path)
        {
            if (pathTranslator.ContainsKey(path))
            {
                return pathTranslator[path];
            }
            return base.RealPath(path);
        }
    }
}
