/*
 * Holds the fields packed into an Office product-code GUID as an immutable value. OfficeGuidParser
 * extracts each field from the GUID bytes and passes them to the constructor, and the properties
 * return them unchanged. The product id is kept as a raw number and is exposed only through
 * version-specific getters, each of which checks the major version first. Callers therefore read
 * MajorVersion, compare it with a MajorVersionFor constant and then call the matching getter.
 * Equality compares every stored field, while the hash uses the product id alone.
 */
using System;

namespace Ralsalia.Common
{
    public class OfficeGuid : IEquatable<OfficeGuid>
    {
        /// <summary>
        /// The ProductIdFor getters compare majorVersion against these values. The parser stores
        /// the raw byte, so a value that matches none of them makes all four getters throw.
        /// </summary>
        public const byte MajorVersionFor2016 = 0x16;
        public const byte MajorVersionFor2013 = 0x15;
        public const byte MajorVersionFor2010 = 0x14;
        public const byte MajorVersionFor2007 = 0x12;

        /// <summary>
        /// Product codes for major version 0x12, read through ProductIdFor2007. One number can name
        /// different products in different version enums: 0x00BA is MsOfficeGroove here but
        /// MsOneDriveForBusiness in ProductId2016, so the version must be known before mapping an
        /// id.
        /// </summary>
        public enum ProductId2007 : short
        {
            MsOfficeProPlus = 0x0011,
            MsOfficeStandard = 0x0012,
            MsOfficeBasic = 0x0013,
            MsOfficePro = 0x0014,
            MsOfficeAccess = 0x0015,
            MsOfficeExcel = 0x0016,
            MsOfficeSharePointDesigner = 0x0017,
            MsOfficePowerPoint = 0x0018,
            MsOfficePublisher = 0x0019,
            MsOfficeOutlook = 0x001A,
            MsOfficeWord = 0x001B,
            MsOfficeAccessRuntime = 0x001C,
            MsOfficeCompatibilityPack = 0x0020,
            MsExpressionWeb = 0x26,
            MsOfficeUltimate = 0x002E,
            MsOfficeHomeandStudent = 0x002F,
            MsOfficeEnterprise = 0x0030,
            MsOfficeProHybrid = 0x0031,
            MsOfficePersonal = 0x0033,
            MsOfficeProHybrid_2 = 0x0035,
            MsOfficeProjectStandard = 0x003A,
            MsOfficeProjectPro = 0x003B,
            MsOfficeInfoPath = 0x0044,
            MsOfficeVisioPro = 0x0051,
            MsOfficeVisioViewer = 0x0052,
            MsOfficeVisioStandard = 0x0053,
            MsOfficeOneNote = 0x00A1,
            MsOfficeOneNoteHomeStudent = 0x00A3,
            CalendarPrintingAssistant = 0x00A7,
            MsOfficeInterConnect = 0x00A9,
            MsOfficePowerPointViewer = 0x00AF,
            TheMsSaveAsPdfAddIn = 0x00B0,
            TheMsSaveAsXpsAddIn = 0x00B1,
            TheMsSaveAsPdfOrXpsAddIn = 0x00B2,
            MsOfficeGroove = 0x00BA,
            MsOfficeSmallBusiness = 0x00CA,
            MsOfficeInfoPathFormsServices = 0x10D7,
            MsOfficeSharePointServer = 0x110D,
            WindowsSharePointServicesDeveloperResources = 0x1122,
            MsSoftwareUpdateForWebFolders = 0x0010
        }

        public enum ProductId2010 : short
        {
            MsOfficeProPlus = 0x0011,
            MsOfficeStandard = 0x0012,
            MsOfficeHomeAndBusiness = 0x0013,
            MsOfficePro = 0x0014,
            MsAccess = 0x0015,
            MsExcel = 0x0016,
            MsSharePointDesigner = 0x0017,
            MsPowerPoint = 0x0018,
            MsPublisher = 0x0019,
            MsOutlook = 0x001A,
            MsWord = 0x001B,
            MsAccessRuntime = 0x001C,
            MsOfficeProofingToolsKitCompilation = 0x001F,
            MsOfficeHomeAndStudent = 0x002F,
            MsProjectStandard = 0x003A,
            MsProjectPro = 0x003B,
            MsInfoPath = 0x0044,
            MsVisioViewer = 0x0052,
            MsVisio = 0x0057,
            MsOutlookConnector = 0x007A,
            MsOfficeSmallBusinessBasics = 0x008B,
            MsOneNote = 0x00A1,
            MsPowerPointViewer = 0x00AF,
            MsOfficeSharePointWorkspace = 0x00BA,
            MsOfficeSharePointServer = 0x110D,
            MsProjectServer = 0x110F
        }

        public enum ProductId2013 : short
        {
            MsOfficeProPlus = 0x0011,
            MsOfficeStandard = 0x0012,
            MsOfficeHomeAndBusiness = 0x0013,
            MsOfficePro = 0x0014,
            MsAccess = 0x0015,
            MsExcel = 0x0016,
            MsSharePointDesigner = 0x0017,
            MsPowerPoint = 0x0018,
            MsPublisher = 0x0019,
            MsOutlook = 0x001A,
            MsWord = 0x001B,
            MsAccessRuntime = 0x001C,
            MsOfficeProofingToolsKitCompilation = 0x001F,
            MsOfficeHomeAndStudent = 0x002F,
            MsProjectStandard = 0x003A,
            MsProjectPro = 0x003B,
            MsInfoPath = 0x0044,
            MsVisioPro = 0x0051,
            MsVisioStandard = 0x0053,
            MsOneNote = 0x00A1,
            MsOfficeSharePointWorkspace = 0x00BA,
            MsOfficeSharePointServer = 0x110D,
            MsProjectServer = 0x110F,
            MsLync = 0x012B
        }


        public enum ProductId2016 : short
        {
            MsOfficeProPlus = 0x0011,
            MsOfficeStandard = 0x0012,

            MsAccess = 0x0015,
            MsExcel = 0x0016,
            MsPowerPoint = 0x0018,
            MsPublisher = 0x0019,
            MsOutlook = 0x001A,
            MsWord = 0x001B,

            MsOfficeProofingToolsKitCompilation = 0x001F,

            MsProjectStandard = 0x003A,
            MsProjectPro = 0x003B,

            MsVisioPro = 0x0051,
            MsVisioStandard = 0x0053,

            MsOneNote = 0x00A1,

            MsOneDriveForBusiness = 0x00BA,

            MsOfficeSharePointServer = 0x110D,

            MsSkypeForBusiness = 0x012B
        }

        /// <summary>
        /// Filled from the upper four bits of one GUID byte, so stored values run from 0 to 15.
        /// Unnamed values such as 5 to 8 or 13 to 15 are kept by the cast rather than rejected.
        /// </summary>
        public enum ReleaseVersion : byte
        {
            BeforeBeta = 0,
            Beta1 = 1,
            Beta2 = 2,
            RC0 = 3,
            RC1 = 4,
            RTM = 9,
            SP1 = 10,
            SP2 = 11,
            SP3 = 12
        }

        /// <summary>
        /// Filled from the lower four bits of the same byte as ReleaseVersion. Values other than 0,
        /// 1, 2 and 5 are kept as unnamed numbers.
        /// </summary>
        public enum ReleaseType : byte
        {
            VL = 0,
            Retail = 1,
            Trial = 2,
            Download = 5
        }

        /// <summary>
        /// Every field is readonly and set only by the constructor, so an instance never changes
        /// after creation. Its hash therefore stays stable while it sits in a hash-based
        /// collection.
        /// </summary>
        private readonly ReleaseVersion releaseVersion;

        private readonly ReleaseType releaseType;

        private readonly byte majorVersion;

        private readonly ushort minorVersion;

        /// <summary>
        /// Kept as a plain number because its meaning depends on majorVersion. It is read back only
        /// through the ProductIdFor getters.
        /// </summary>
        private readonly ushort productId;

        private readonly ushort languageId;

        private readonly bool is64Bit;

        private readonly bool isDebug;

        /// <summary>
        /// Stores the arguments as given, with no range checks. Any combination is accepted,
        /// including a major version outside the four constants.
        /// </summary>
        public OfficeGuid(ReleaseVersion releaseVersion, ReleaseType releaseType, byte majorVersion, ushort minorVersion, ushort productId, ushort languageId, bool is64Bit, bool isDebug)
        {
            this.releaseVersion = releaseVersion;
            this.releaseType = releaseType;
            this.majorVersion = majorVersion;
            this.minorVersion = minorVersion;
            this.productId = productId;
            this.languageId = languageId;
            this.is64Bit = is64Bit;
            this.isDebug = isDebug;
        }

        public ReleaseVersion RelVersion
        {
            get
            {
                return this.releaseVersion;
            }
        }

        public ReleaseType RelType
        {
            get
            {
                return this.releaseType;
            }
        }

        public byte MajorVersion
        {
            get
            {
                return this.majorVersion;
            }
        }

        public ushort MinorVersion
        {
            get
            {
                return this.minorVersion;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException unless majorVersion is 0x12. The cast does not check
        /// membership, so an id with no named member still comes back as a numeric enum value. For
        /// example, productId 0x0050 returns (ProductId2007)0x50.
        /// </summary>
        public ProductId2007 ProductIdFor2007
        {
            get
            {
                if (this.majorVersion != MajorVersionFor2007)
                {
                    throw new InvalidOperationException("Can't get a 2007 product ID for a non 2007 office GUID.");
                }
                return (ProductId2007)this.productId;
            }
        }

        /// <summary>
        /// Same pattern as ProductIdFor2007, guarded by MajorVersionFor2010 (0x14).
        /// </summary>
        public ProductId2010 ProductIdFor2010
        {
            get
            {
                if (this.majorVersion != MajorVersionFor2010)
                {
                    throw new InvalidOperationException("Can't get a 2010 product ID for a non 2010 office GUID.");
                }
                return (ProductId2010)this.productId;
            }
        }

        /// <summary>
        /// Same pattern, guarded by MajorVersionFor2013 (0x15).
        /// </summary>
        public ProductId2013 ProductIdFor2013
        {
            get
            {
                if (this.majorVersion != MajorVersionFor2013)
                {
                    throw new InvalidOperationException("Can't get a 2013 product ID for a non 2013 office GUID.");
                }
                return (ProductId2013)this.productId;
            }
        }

        /// <summary>
        /// Same pattern, guarded by MajorVersionFor2016 (0x16).
        /// </summary>
        public ProductId2016 ProductIdFor2016
        {
            get
            {
                if (this.majorVersion != MajorVersionFor2016)
                {
                    throw new InvalidOperationException("Can't get a 2016 product ID for a non 2016 office GUID.");
                }

                return (ProductId2016)this.productId;
            }
        }

        public ushort LanguageId
        {
            get
            {
                return this.languageId;
            }
        }

        public bool Is64Bit
        {
            get
            {
                return this.is64Bit;
            }
        }

        public bool IsDebug
        {
            get
            {
                return this.isDebug;
            }
        }

        /// <summary>
        /// Requires the exact runtime type OfficeGuid, so an instance of a derived type never
        /// equals one through this overload. Otherwise it defers to the typed Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != typeof(OfficeGuid))
            {
                return false;
            }
            return Equals((OfficeGuid)obj);
        }

        /// <summary>
        /// Two instances are equal only when all eight stored fields match. A null argument is
        /// never equal.
        /// </summary>
        public bool Equals(OfficeGuid other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return Equals(other.releaseVersion, this.releaseVersion)
                && Equals(other.releaseType, this.releaseType)
                && other.majorVersion == this.majorVersion
                && other.minorVersion == this.minorVersion
                && other.productId == this.productId
                && other.languageId == this.languageId
                && other.is64Bit.Equals(this.is64Bit)
                && other.isDebug.Equals(this.isDebug);
        }

        /// <summary>
        /// Uses the product id alone, which stays consistent with Equals because equal instances
        /// always share it. GUIDs that differ only in language, version or flags land in the same
        /// bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return this.productId.GetHashCode();
        }
    }
}
