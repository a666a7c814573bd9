/*
 * Exposes a loaded registry hive file as a manifest so that its keys and values can be looked up
 * by path. The constructor mounts the hive under a key name built from a fixed prefix and the
 * file's name. It registers a single volume node with that same name. GetNode walks a path one
 * segment at a time, asking the live registry under HKEY_LOCAL_MACHINE whether each prefix is a
 * key or a value, and builds a chain of key nodes that ends in a key or value node. The sieve
 * given to the constructor is handed to every key node created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Common.Manifest
{
    class RegistryHiveManifest : IManifest, IStreamingManifest, IEnumerable<ManifestNode>
    {
        private LoadedHive hive;
        private RegistryKeyVolumeNode root;
        private IHiveSieve sieve;

        public RegistryHiveManifest(string manifestPath, IHiveSieve sieve)
        {
            this.sieve = sieve;
            // The hive is mounted under this name and the volume node gets the same name, so a
            // path that begins with it resolves inside the loaded hive.
            string root1 = "MirageManifestExplorer_" + PathUtils.FileName(manifestPath);
            hive = new LoadedHive(root1, manifestPath);
            TotalFileCount = 0;
            TotalFileSize = 0;
            Volumes = new List<ManifestNode>();
            root = new RegistryKeyVolumeNode(root1, sieve);
            Volumes.Add(root);
        }

        public void Dispose()
        {
            // The volume node is disposed before the hive whose mount name it carries is released.
            root.Dispose();
            hive.Dispose();
        }

        #region Implementation of IEnumerable

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<ManifestNode> GetEnumerator()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Implementation of IManifest

        public uint TotalFileCount { get; private set; }
        public uint TotalDataCount { get; private set; }
        public ulong TotalFileSize { get; private set; }
        public ulong TotalEncryptedFileSize { get; private set; }
        public uint TotalEncryptedFileCount { get; private set; }
        /// <summary>
        /// The explicit IStreamingManifest implementation always returns default(Signature),
        /// independent of the public UniqueIdentifier property below.
        /// </summary>
        Signature IStreamingManifest.UniqueIdentifier
        {
            get { return default(Signature); }
        }
        public Signature UniqueIdentifier { get; private set; }
        public IList<int> BaseImageIds { get; private set; }
        public bool InMemory { get; private set; }

        public bool RemoveEntry(string entryName)
        {
            throw new NotImplementedException();
        }

        public ICollection<ManifestNode> Volumes { get; private set; }
        
        public ManifestNode GetNode(string absolutePath)
        {
            //We get the absolutePath split on every '\'
            //GOAL: keep searching down the registry until we reach something we culdn't find
            var split = PathUtils.Split(absolutePath);
            // Colons are stripped from the first segment only, so a drive-style "Name:" prefix
            // matches the mounted key name.
            split[0] = split[0].Replace(":", "");
            string soFar = "";
            EntryContainer curContainer = null;

            
            // Each pass extends the prefix by one segment. For "R\A\V", where R and R\A are keys
            // and V is a value, the passes test "R", then "R\A", then "R\A\V". The first two
            // passes add key nodes, each parented on the previous one, and the third returns a
            // value node under the R\A node. A value match returns at once even if segments
            // remain, and the first prefix that is neither a key nor a value gives null.
            foreach (string s in split)
            {
                if (soFar == "")
                    soFar = s;
                else
                    soFar = PathUtils.FullPath(soFar, s);

                // Keys are tested before values, so a name that is both a subkey and a value
                // resolves to the key.
                if (KeyExists(soFar))
                    //We found the registry Key here
                    curContainer = new RegistryKeyNode(soFar, curContainer, sieve);
                else if (ValueExists(soFar))
                    //We found the registry value here
                    return new RegistryValueNode(soFar, curContainer);
                else
                    //We didnt find anything here
                    return null;
            }
            // Reached only when every segment named an existing key.
            return curContainer; // only if the user wanted only a key , for example HKEY_LOCAL_MACHINE\aaa

        }

        private bool ValueExists(string total)
        {
            // The parent key is opened, and a parent that cannot be opened yields false.
            var nodePath = PathUtils.DirName(total);
            var valueName = PathUtils.FileName(total);

            using (
            var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, nodePath, Win32Defs.RegSAM.Read))
            {
                if (key == null)
                    return false;
                // Value names are matched case-insensitively, as the registry treats them.
                var valueNames = new HashSet<string>(key.GetValueNames(), StringComparer.OrdinalIgnoreCase);
                return valueNames.Contains(valueName);
            }
        }

        private bool KeyExists(string absolutePath)
        {
            using (
                var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, absolutePath,
                                               Win32Defs.RegSAM.Read))
            {
                // The key is opened only to test that it exists, and the using block closes it at
                // once.
                return key != null;
            }
        }

        public VolumeEntry AddVolume(string volumeName)
        {

            throw new NotImplementedException(); //Currently not possible
        }

        public void InsertNodeCopy(ManifestNode entry, ManifestOperation op)
        {
            throw new NotImplementedException(); //Currently not possible
        }

        public ManifestNode InsertDirectNodeCopy(ManifestNode entry, ManifestOperation op)
        {
            throw new NotImplementedException(); //Currently not possible
        }

        public void SignManifest()
        {
            throw new NotImplementedException(); //Currently not possible
        }

        public void CalculateManifestStatistics()
        {
            throw new NotImplementedException(); //Currently not possible
        }

        #endregion
    }
}
