namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// The files accessed on the desktop, as stored in fileAccessList.xml.
    /// </summary>
    public class FileAccessList
    {
        public string[] Items { get; set; }
    }
}
