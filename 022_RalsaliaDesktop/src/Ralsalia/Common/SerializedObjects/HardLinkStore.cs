namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// The hard links of a volume set, as stored in hardLinkStore.xml of a CVD or base image.
    /// </summary>
    public class HardLinkStore
    {
    }
}
