namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// The files a desktop reads at boot or login, as stored in the minimal set files of a CVD.
    /// </summary>
    public class DynamicMinimalSet
    {
        public string[] Items { get; set; }
    }
}
