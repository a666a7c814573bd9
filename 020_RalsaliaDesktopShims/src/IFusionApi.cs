namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// The fusion.dll factories of the global assembly cache objects.
    /// </summary>
    public interface IFusionApi
    {
        IAssemblyEnum CreateAssemblyEnum(ASM_CACHE_FLAGS cacheFlags);
        IInstallReferenceEnum CreateInstallReferenceEnum(IAssemblyName assemblyName);
        IAssemblyCache CreateAssemblyCache();
    }
}
