namespace Ralsalia.Server.Common
{
    /// <summary>
    /// An upgrade code (of a hotfix or update) that a layer carries.
    /// </summary>
    public class BaseImageUpgradeCode
    {
        public BaseImageUpgradeCode()
        {
        }

        public BaseImageUpgradeCode(int baseImageId, string upgradeCode)
        {
            BaseImageId = baseImageId;
            UpgradeCode = upgradeCode;
        }

        public virtual int Id { get; set; }

        public virtual int BaseImageId { get; set; }

        public virtual string UpgradeCode { get; set; }
    }
}
