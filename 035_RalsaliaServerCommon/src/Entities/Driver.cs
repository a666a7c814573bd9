using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A driver imported into the driver library. The logical id and the INF signature are kept
    /// as high and low halves ("logicalIdHigh"/"logicalIdLow", "signatureHigh"/"signatureLow"),
    /// which is how the queries find a driver by signature.
    /// </summary>
    public class Driver
    {
        private long id;
        private long logicalIdHigh;
        private long logicalIdLow;
        private string classGuid;
        private string className;
        private string provider;
        private string version;
        private string platforms;
        private string pnpIds;
        private string catalogs;
        private DateTime? date;
        private bool? bootCritical;
        private DateTime importDate;
        private long signatureHigh;
        private long signatureLow;
        private string infFileName;
        private bool enabled = true;
        private ISet<Folder> folders = new HashSet<Folder>();

        /// <summary>
        /// The library folders that hold the driver (the other side of Folder.Drivers).
        /// </summary>
        public virtual ISet<Folder> Folders
        {
            get { return folders; }
            set { folders = value; }
        }

        public virtual DriverId DriverId
        {
            get { return new DriverId(id); }
            set { id = value.Id; }
        }

        public virtual Signature LogicalId
        {
            get { return new Signature(logicalIdHigh, logicalIdLow); }
            set
            {
                logicalIdHigh = value.High;
                logicalIdLow = value.Low;
            }
        }

        public virtual Signature Signature
        {
            get { return new Signature(signatureHigh, signatureLow); }
            set
            {
                signatureHigh = value.High;
                signatureLow = value.Low;
            }
        }

        public virtual string ClassGuid
        {
            get { return classGuid; }
            set { classGuid = value; }
        }

        public virtual string ClassName
        {
            get { return className; }
            set { className = value; }
        }

        public virtual string Provider
        {
            get { return provider; }
            set { provider = value; }
        }

        public virtual string Version
        {
            get { return version; }
            set { version = value; }
        }

        public virtual string Platforms
        {
            get { return platforms; }
            set { platforms = value; }
        }

        public virtual string PnpIds
        {
            get { return pnpIds; }
            set { pnpIds = value; }
        }

        public virtual string Catalogs
        {
            get { return catalogs; }
            set { catalogs = value; }
        }

        public virtual DateTime? Date
        {
            get { return date; }
            set { date = value; }
        }

        public virtual bool? BootCritical
        {
            get { return bootCritical; }
            set { bootCritical = value; }
        }

        public virtual DateTime ImportDate
        {
            get { return importDate; }
            set { importDate = value; }
        }

        public virtual string InfFileName
        {
            get { return infFileName; }
            set { infFileName = value; }
        }

        public virtual bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public override string ToString()
        {
            return string.Format("[driver-id={0},inf={1},class={2},version={3}]", id, infFileName, className, version);
        }
    }
}
