namespace Ralsalia.Server.Common.Integrity
{
    /// <summary>
    /// How an image integrity check runs: whether it fixes what it finds, whether a fix keeps the
    /// broken files or removes them, whether the manifest is fixed conservatively, and which
    /// files it checks (a regular expression on the path; null for all).
    /// </summary>
    public class ImageIntegrityParams
    {
        public bool Fix { get; set; }

        public bool KeepFilesOnFix { get; set; }

        public bool ManifestConservativeFix { get; set; }

        public string FileFilter { get; set; }
    }
}
