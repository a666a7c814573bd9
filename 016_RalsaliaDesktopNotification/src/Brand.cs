using System.Drawing;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// The product's name, company link, icons and logo, following the "isRebranded" and "brand"
    /// configuration keys: without a rebrand the plain product texts apply.
    /// </summary>
    public class Brand
    {
        private const string TrustpointIconPrefix = "TrustPoint";

        public static bool IsTrustpoint()
        {
            return bool.Parse(RealConfiguration.GetConfigString("isRebranded"));
        }

        /// <summary>
        /// The short product name used inside texts: the configured brand when rebranded.
        /// </summary>
        public static string GetProductName()
        {
            return IsTrustpoint() ? RealConfiguration.GetConfigString("brand") : NotifyResources.ProductName;
        }

        /// <summary>
        /// The full product name shown in titles.
        /// </summary>
        public static string GetBrandedProductName()
        {
            return IsTrustpoint() ? RealConfiguration.GetConfigString("brand") : NotifyResources.NonBrandedProductName;
        }

        public static string GetBrandedCompanyUrl()
        {
            return NotificationResources.GetString(GetIconPrefix() + "CompanyUrl");
        }

        /// <summary>
        /// Prefixed to icon and image resource names, so a rebrand picks its own images.
        /// </summary>
        public static string GetIconPrefix()
        {
            return IsTrustpoint() ? TrustpointIconPrefix : "";
        }

        public static Image GetBrandedLogo()
        {
            return NotificationResources.GetBitmap(GetIconPrefix() + "Logo");
        }

        /// <summary>
        /// Puts the branded product name in place of the plain one.
        /// </summary>
        public static string Rebrand(string message)
        {
            if (string.IsNullOrEmpty(message) || !IsTrustpoint())
            {
                return message;
            }

            return message.Replace(NotifyResources.ProductName, GetProductName());
        }
    }
}
