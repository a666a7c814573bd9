#pragma warning disable 1591

using System.Linq;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DeviceIdExcludeRules
    {

        private ExcludeList[] excludeIdsListsField;

        /// <summary>
        /// Get the requested exclude id list. If not exist return an empty default instance.
        /// </summary>
        public ExcludeList GetExcludeIds(DeviceIdType idType)
        {
            // This returns the first list with a matching type, so any later duplicates of that
            // type are ignored. A null ExcludeIdsLists yields the empty default instance.
            var excludeIds = ExcludeIdsLists == null ? null : ExcludeIdsLists.FirstOrDefault(x => x.IdType == idType);
            return 
                excludeIds == null 
                    ? new ExcludeList(idType) 
                    : excludeIds;
        }

        /// <summary>
        /// Gets the default device id exclude list.
        /// </summary>
        public static DeviceIdExcludeRules GetDefaultDeviceIdExcludeList()
        {
            // The defaults hold one hardware-id list and one BIOS-id list, built from the shared
            // default arrays.
            return new DeviceIdExcludeRules
            {
                ExcludeIdsLists = new[] { ExcludeList.GetDefaultHwIdExcludeList(), ExcludeList.GetDefaultBiosIdExcludeList() }
            };
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ExcludeIdsLists", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ExcludeList[] ExcludeIdsLists
        {
            get
            {
                return this.excludeIdsListsField;
            }
            set
            {
                this.excludeIdsListsField = value;
            }
        }
    }
}
