using DocAttributes;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// A collection of constant values for the operating system versions of 
    /// devices managed by Mirage. This will be matched against the Os property 
    /// in <seealso cref="DeviceDetails"/> and in <seealso cref="CvdDetails"/>.
    /// </summary>
    [EnumToString]
    [Since("5.3.0")]
    // WARNING!
    // This class MUST contain the constant values that are in
    // the enum documented.api.enums.com.ralsalia.mirage.types.OsVersionString
    public class OsVersionStrings
    {
        /// Windows XP
        [StringMember]
        public const string XP = "XP";

        /// Windows XP Embedded
        [StringMember]
        public const string XP_EMBEDDED = "XP_EMBEDDED";

        /// Windows Vista
        [StringMember]
        public const string VISTA = "VISTA";

        /// Windows Vista x64
        [StringMember]
        public const string VISTAX64 = "VISTAX64";

        /// Windows 7
        [StringMember]
        public const string WIN7 = "WIN7";

        /// Windows 7 Embedded
        [StringMember]
        public const string WIN7_EMBEDDED = "WIN7_EMBEDDED";

        /// Windows 7 x64
        [StringMember]
        public const string WIN7X64 = "WIN7X64";

        /// Windows 7 Embedded x64
        [StringMember]
        public const string WIN7X64_EMBEDDED = "WIN7_EMBEDDEDX64";

        /// Windows 8
        [StringMember]
        public const string WIN8 = "WIN8_0";

        /// Windows 8 x64
        [StringMember]
        public const string WIN8X64 = "WIN8_0X64";

        /// Windows 8.1
        [StringMember]
        public const string WIN8_1 = "WIN8_1";

        /// Windows 8.1 x64
        [StringMember]
        public const string WIN8_1X64 = "WIN8_1X64";
        
        /// Windows PE
        [StringMember]
        public const string WINPE = "WINPE";

        /// Other
        public const string OTHER = "OTHER";

        /// Windows 10
        public const string WIN10 = "WIN10";

        /// Windows 10 x64
        public const string WIN10X64 = "WIN10X64";

        /// Windows 2012R2
        public const string WIN2012R2 = "WIN2012R2";
    }

}
