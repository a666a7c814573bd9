namespace Ralsalia.Common
{
    /// <summary>
    /// The pending streaming requests that the service reports to the tray.
    /// </summary>
    [System.Serializable]
    public class DesktopStreamingStatus
    {
        public DesktopStreamingItem[] streamingItems;

        public DesktopStreamingStatus(DesktopStreamingItem[] streamingItems)
        {
            this.streamingItems = streamingItems;
        }
    }
}
