namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// A row of the layer upgrade candidates query: a layer, one of its upgrade codes, and how
    /// many times the layer carries that code.
    /// </summary>
    public class BaseImageUpgradeCodesWithCount
    {
        public int BaseImageId { get; set; }

        public string UpgradeCode { get; set; }

        public int CountEntries { get; set; }
    }
}
