namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// General interface which wll provider access to different stores.
    /// </summary>
    public interface IStoreProvider
    {
        /// <summary>
        /// Gets the volume store.
        /// </summary>
        /// <value>
        /// The volume store.
        /// </value>
        IVolumeStore VolumeStore { get; }
    }
}
