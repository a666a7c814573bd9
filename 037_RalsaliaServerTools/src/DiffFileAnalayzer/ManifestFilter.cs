namespace Ralsalia.Server.Tools.DiffFileAnalayzer
{
    using System.Collections.Generic;

    using ConfigEnvironments = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment;
    using Manifest = Ralsalia.Common.Manifest;

    /// <summary>
    /// Lists manifest files large enough to be diff files, leaving out names that end in an
    /// excluded suffix.
    /// </summary>
    public class ManifestFilter
    {
        private List<string> potentialDiffFiles;
        private long diffFileMinSize;
        /// <summary>
        /// Suffixes come from config split on ';'; empty entries are dropped, so the default empty
        /// string excludes nothing.
        /// </summary>
        private string[] diffFileExcludeList =
            ConfigEnvironments.GetConfigString("diffFileExcludeList", string.Empty)
                .Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);

        public ManifestFilter(Manifest.IManifest manifest)
        {
            this.potentialDiffFiles = new List<string>();
            // The config value is in KB; with the default 10240 the minimum is 10 MB.
            this.diffFileMinSize = ConfigEnvironments.GetConfigNumericLong("minDiffFileSize", 10240) * 1024;

            foreach (var node in manifest)
            {
                if (node.Type == Manifest.EntryType.File)
                {
                    var fileEntry = (Manifest.FileEntry)node;
                    if (this.IsPotentialDiffFile(fileEntry))
                    {
                        this.potentialDiffFiles.Add(node.Path);
                    }
                }
            }
        }

        private bool IsPotentialDiffFile(Manifest.FileEntry fileEntry)
        {
            return fileEntry.Size >= this.diffFileMinSize
                   && !IsInExtensionList(fileEntry.Name, this.diffFileExcludeList);
        }

        private static bool IsInExtensionList(string name, IEnumerable<string> list)
        {
            foreach (var item in list)
            {
                // Matching is on the name's end, ignoring case; an empty entry in the list matches
                // every name.
                if (Ralsalia.Common.StringUtils.EndsWithIgnoreCase(name, item))
                {
                    return true;
                }
            }

            return false;
        }

        public List<string> GetPotentialDiffFiles()
        {
            return this.potentialDiffFiles;
        }
    }
}
