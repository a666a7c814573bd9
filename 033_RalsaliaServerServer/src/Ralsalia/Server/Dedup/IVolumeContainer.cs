namespace Ralsalia.Server.Dedup
{
    /// <summary>
    /// Changes the set of volume characters in the data store path.
    /// </summary>
    public interface IVolumeContainer
    {
        /// <summary>
        /// Add the volume to the end of the data store path section, and apply the changes on the server
        /// </summary>
        /// <param name="volume">the character of the new volume</param>
        void AddVolume(char volume);

        /// <summary>
        /// Removes the volume with the given character.
        /// </summary>
        void DeleteVolume(char volume);
    }
}
