using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;
using System.Xml.Schema;

namespace Ralsalia.Management.Common
{
    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class DriverInfo
    {
        private DriverId driverId;

        private string classGuid;

        private string className;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual DriverId DriverId
        {
            get { return driverId; }
            set { driverId = value; }
        }

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual string ClassGuid
        {
            get { return classGuid; }
            set { classGuid = value; }
        }

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual string ClassName
        {
            get { return className; }
            set { className = value; }
        }

        private DateTime? date;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual DateTime? Date
        {
            get { return date; }
            set { date = value; }
        }

        private string provider;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual string Provider
        {
            get { return provider; }
            set { provider = value; }
        }

        private string version;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual string Version
        {
            get { return version; }
            set { version = value; }
        }

        private string platforms;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual string Platforms
        {
            get { return platforms; }
            set { platforms = value; }
        }

        private string pnpIds;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual string PnpIds
		{
            get { return pnpIds;}
            set { pnpIds = value; }
        }

        private string[] folders;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual string[] Folders
		{
            get { return folders; }
            set { folders = value; }
        }

        private string catalogs;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual string Catalogs
		{
            get { return catalogs; }
            set { catalogs = value; }
        }

        private bool? bootCritical;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual bool? BootCritical
		{
            get { return bootCritical; }
            set { bootCritical = value; }
        }

        private DateTime importDate;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual DateTime ImportDate
		{
            get { return importDate; }
            set { importDate = value; }
        }

        private string infFileName;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual string InfFileName
		{
            get { return infFileName; }
            set { infFileName = value; }
        }

        private bool enabled;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual bool Enabled
        {
            get {return enabled;}
            set { enabled = value; }
        }

        private string logicalId;

        /// <remarks/>
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual string LogicalId
        {
            get { return logicalId; }
            set { logicalId = value; }
        }

        public bool Equals(DriverInfo other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other.driverId, driverId) && Equals(other.classGuid, classGuid) && Equals(other.className, className) && other.date.Equals(date) && Equals(other.provider, provider) && Equals(other.version, version) && Equals(other.platforms, platforms) && Equals(other.pnpIds, pnpIds) && Equals(other.catalogs, catalogs) && other.bootCritical.Equals(bootCritical);
        }

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof (DriverInfo)) return false;
			return Equals((DriverInfo) obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int result = (driverId != null ? driverId.GetHashCode() : 0);
				result = (result*397) ^ (classGuid != null ? classGuid.GetHashCode() : 0);
				result = (result*397) ^ (className != null ? className.GetHashCode() : 0);
				result = (result*397) ^ (date.HasValue ? date.Value.GetHashCode() : 0);
				result = (result*397) ^ (provider != null ? provider.GetHashCode() : 0);
				result = (result*397) ^ (version != null ? version.GetHashCode() : 0);
				result = (result*397) ^ (platforms != null ? platforms.GetHashCode() : 0);
				result = (result*397) ^ (pnpIds != null ? pnpIds.GetHashCode() : 0);
				result = (result*397) ^ (catalogs != null ? catalogs.GetHashCode() : 0);
				result = (result*397) ^ (bootCritical.HasValue ? bootCritical.Value.GetHashCode() : 0);
				return result;
			}
		}

		public override string ToString()
		{
			return string.Format("ID: {0}, Provider: {1}, ClassName: {2}, Version: {3}", driverId, provider, className, version);
		}
    }
}
