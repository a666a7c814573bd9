namespace Ralsalia.Common.Resources
{
    /// <summary>
    /// Strongly typed access to the desktop state texts (DesktopStateNames.resx); the state keys are
    /// built by DesktopStateString and read through ResourceManager.
    /// </summary>
    public class DesktopStateNames
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal DesktopStateNames()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Ralsalia.Common.Resources.DesktopStateNames", typeof(DesktopStateNames).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string Connected { get { return ResourceManager.GetString("Connected", resourceCulture); } }

        public static string Disconnected { get { return ResourceManager.GetString("Disconnected", resourceCulture); } }

        public static string PercentageFormat { get { return ResourceManager.GetString("PercentageFormat", resourceCulture); } }
    }
}
