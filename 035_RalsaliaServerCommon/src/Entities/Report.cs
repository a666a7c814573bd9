using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A report run, with its parameters (Details) and outcome. Layer integrity runs also keep the
    /// layer, the volume and, in Cookies, the protocol version they ran on. Runs of a web report
    /// container carry that container's id and name.
    /// </summary>
    public class Report
    {
        private long id;
        private string name;
        private string details;
        private string username;
        private DateTime created;
        private int type;
        private int status;
        private string layerId;
        private int? volumeId;
        private string cookies;
        private long? webReportContainerId;
        private string webReportContainerName;

        public virtual ReportId ReportId
        {
            get { return new ReportId(id); }
            set { id = value.Id; }
        }

        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual string Details
        {
            get { return details; }
            set { details = value; }
        }

        public virtual string User
        {
            get { return username; }
            set { username = value; }
        }

        public virtual DateTime Created
        {
            get { return created; }
            set { created = value; }
        }

        public virtual ReportType Type
        {
            get { return (ReportType) type; }
            set { type = (int) value; }
        }

        public virtual ReportStatus Status
        {
            get { return (ReportStatus) status; }
            set { status = (int) value; }
        }

        public virtual string LayerId
        {
            get { return layerId; }
            set { layerId = value; }
        }

        public virtual int? VolumeId
        {
            get { return volumeId; }
            set { volumeId = value; }
        }

        public virtual string Cookies
        {
            get { return cookies; }
            set { cookies = value; }
        }

        public virtual long? WebReportContainerId
        {
            get { return webReportContainerId; }
            set { webReportContainerId = value; }
        }

        public virtual string WebReportContainerName
        {
            get { return webReportContainerName; }
            set { webReportContainerName = value; }
        }

        public override string ToString()
        {
            return string.Format("[report-id={0},name={1},type={2},status={3}]", id, name, Type, Status);
        }
    }
}
