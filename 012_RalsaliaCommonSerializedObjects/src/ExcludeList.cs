using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ExcludeList
    {
        ///<remarks/>
        public ExcludeList()
        {
        }

        ///<remarks/>
        public ExcludeList(DeviceIdType type)
        {
            IdType = type;
            // This starts with an empty array rather than null, so IsExcluded can enumerate
            // ExcludeIds straight away.
            ExcludeIds = new string[0];
        }

        static readonly string[] defaultExcludedHwIds = new[]
            {
                "00000000-0000-0000-0000-000000000000", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", "*Missing Field",
                "*No instances"
            };

        static readonly string[] defaultExcludedBiosIds = new[] { "0", "*Missing Field", "*No instances" };

        /// <summary>
        /// WMI Bios zero value
        /// </summary>
        public const string WmiBiosZero = "0";

        /// <summary>
        /// WMI missing field value
        /// </summary>
        public const string WmiMissingField = "*Missing Field";

        /// <summary>
        /// WMI No instances value.
        /// </summary>
        public const string WmiNoInstances = "*No instances";

        /// <summary>
        /// Guid with value of zero's
        /// </summary>
        public const string GuidZero = "00000000-0000-0000-0000-000000000000";
        
        /// <summary>
        /// Guid with value of all f's
        /// </summary>
        public const string GuidFfff = "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";
        
        /// <summary>
        /// These are the built-in lists per type. IsExcluded always applies them for BiosId and
        /// HardwareId, even when ExcludeIds has been replaced.
        /// </summary>
        static readonly IDictionary<DeviceIdType, string[]> defaultExcluldeLists = new Dictionary<DeviceIdType, string[]>
            {
                {DeviceIdType.BiosId, defaultExcludedBiosIds},
                {DeviceIdType.HardwareId, defaultExcludedHwIds}
            };

        private string[] excludeIdsField;

        private int deviceIdTypeCodeField;

        /// <summary>
        /// IdType is a view over DeviceIdTypeCode, which is the value written to XML. Any integer
        /// is cast to the enum without a check.
        /// </summary>
        public DeviceIdType IdType {
            get { return (DeviceIdType)DeviceIdTypeCode; }
            set { DeviceIdTypeCode = (int) value; }
        }

        /// <summary>
        /// Check if the given id is excluded
        /// </summary>
        /// <param name="id">id to check</param>
        /// <returns>Is tye id excluded</returns>
        public bool IsExcluded(string id)
        {
            // Types without built-in defaults match only against ExcludeIds.
            if (!defaultExcluldeLists.ContainsKey(IdType))
            {
                return
                        (ExcludeIds ?? new string[0]).Any(
                            x => BasicStringUtils.Equals(id.Trim().ToLower(), x.ToLower()));
            }

            // For BiosId and HardwareId, a match in either the instance list or the built-in list
            // excludes the id.
            return 
                (ExcludeIds ?? new string[0]).Any(
                    x => BasicStringUtils.Equals(id.Trim().ToLower(), x.ToLower()))
                ||
                defaultExcluldeLists[IdType].Any(
                    x => BasicStringUtils.Equals(id.Trim().ToLower(), x.ToLower()));
        }

        /// <summary>
        /// Gets the default Hardware Id Exlcude List.
        /// </summary>
        /// <returns>default Hardware Id Exlcude List.</returns>
        public static ExcludeList GetDefaultHwIdExcludeList()
        {
            // ExcludeIds is set to the shared static array itself, not a copy. Writing to its
            // elements through any default list changes the defaults for every instance.
            return new ExcludeList
            {
                IdType = DeviceIdType.HardwareId,
                ExcludeIds = defaultExcludedHwIds
            };
        }

        /// <summary>
        /// Get the default Bios device id exclude list.
        /// </summary>
        /// <returns>Id exclude list containing all bios type device ids to exclude.</returns>
        public static ExcludeList GetDefaultBiosIdExcludeList()
        {
            return new ExcludeList
            {
                IdType = DeviceIdType.BiosId,
                ExcludeIds = defaultExcludedBiosIds
            };
        }

        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [global::System.Xml.Serialization.XmlArrayItemAttribute("id", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public string[] ExcludeIds
        {
            get
            {
                return this.excludeIdsField;
            }
            set
            {
                this.excludeIdsField = value;
            }
        }

        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int DeviceIdTypeCode
        {
            get
            {
                return this.deviceIdTypeCodeField;
            }
            set
            {
                this.deviceIdTypeCodeField = value;
            }
        }
    }
}
