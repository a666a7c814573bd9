namespace Ralsalia.Common
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices.ComTypes;
    using Ralsalia.Common.Time;

    /// <summary>
    /// Wrapper for <see cref="System.Diagnostics.FileVersionInfo" />
    /// </summary>
    public class FileVersionInfoWrapper
    {
        private string companyName;
        private string fileDescription;
        private string productName;
        private Version productVersion;

        /// <summary>
        /// Gets Wrapped version info from a file.
        /// </summary>
        /// <param name="path">The file.</param>
        /// <returns>The version info wrapper.</returns>
        public static FileVersionInfoWrapper GetVersionInfo(string path)
        {
            // FileVersionInfo.GetVersionInfo throws FileNotFoundException when the file does not
            // exist.
            var info = FileVersionInfo.GetVersionInfo(path);
            return new FileVersionInfoWrapper
            {
                FileVersion = string.Format("{0}.{1}.{2}.{3}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart),
                productVersion = new Version(info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart, info.ProductPrivatePart),
                companyName = info.CompanyName,
                fileDescription = info.FileDescription,
                productName = info.ProductName
            };
        }

        /// <summary>
        /// Gets simple File Version Info with product version supplied only.
        /// </summary>
        /// <param name="productVersion">The product version.</param>
        /// <returns>The file version information.</returns>
        public static FileVersionInfoWrapper GetSimpleVersionInfo(Version productVersion)
        {
            // Only productVersion is set. The strings and FileVersion stay null, and ModifyTime
            // stays at its zero default.
            return new FileVersionInfoWrapper { productVersion = productVersion };
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // ModifyTime keeps its zero default unless a caller sets it, and it is converted even
            // then.
            return string.Format("(FileVersion: {0}, CompanyName: {1}, FileDescription: {2}, ProductName: {3}, ProductVersion: {4}, ModifyTime: {5})",
                                 FileVersion,
                                 CompanyName,
                                 FileDescription,
                                 ProductName,
                                 ProductVersion,
                                 TimeUtils.FileTimeToDateTime(ModifyTime));
        }

        /// <summary>
        /// Gets PE header Company Name value
        /// </summary>
        public string CompanyName
        {
            get { return companyName; }
        }

        /// <summary>
        /// Gets PE header File Description value
        /// </summary>
        public string FileDescription
        {
            get { return fileDescription; }
        }

        /// <summary>
        /// Gets PE header Product Name value
        /// </summary>
        public string ProductName
        {
            get { return productName; }
        }

        /// <summary>
        /// Gets PE header Product Version value
        /// </summary>
        public Version ProductVersion
        {
            get { return productVersion; }
        }

        /// <summary>
        /// Gets or sets PE header File Version value
        /// </summary>
        public string FileVersion { get; set; }

        /// <summary>
        /// Gets or sets Calculated modify time of the current executable module
        /// </summary>
        public FILETIME ModifyTime { get; set; }
    }
}
