namespace Ralsalia.Desktop.AppConvert
{
    /// <summary>
    /// Rebuilds the layer's registry hives in the svroot.
    /// </summary>
    public interface IAppStackHive
    {
        void Translate();
    }
}
