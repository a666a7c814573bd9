/*
 * Turns a nullable laptop flag into a display string: empty when unknown, otherwise the localized
 * laptop or desktop label.
 */
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;


namespace Ralsalia.Management.ClientLogic.Views
{
    public class LaptopColumnHelper
    {
        public static string GetLaptopDesktopString(bool? laptop)
        {
            // Null gives an empty string rather than either label.
            if (!laptop.HasValue)
            {
                return "";
            }
            else if (laptop.Value == true)
            {
                return ManagementStrings.Laptop();
            }
            else
            {
                return ManagementStrings.Desktop();
            }
        }
    }
}
