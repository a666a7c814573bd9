namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// One global assembly cache assembly, as kept in the fusion database: its display name, its
    /// file path and its install references.
    /// </summary>
    public class FusionAssemblyInfo
    {
        public string DisplayName { get; set; }
        public string Path { get; set; }
        public FusionInstallReference[] References { get; set; }
    }
}
