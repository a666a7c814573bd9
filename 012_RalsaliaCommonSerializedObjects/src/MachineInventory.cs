using System;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class MachineInventory
    {
        private AddRemoveProgram[] addRemoveProgramsField;

        private LocalService[] localServicesField;

        private DriveInformation[] fixedDrivesField;

        private PhysicalDisk[] physicalDiskField;

        private HWDevice[] hWDevicesField;

        private DotNetVersion[] dotNetVersionsField;

        private string sidField;

        private string osProductIdField;

        private string buildLabExField;

        public MachineInventory()
        {
            this.sidField = "";
            this.osProductIdField = "";
            this.buildLabExField = "";
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder(1024);
            stringBuilder.Append("AddRemovePrograms:").Append(Environment.NewLine);
            if (AddRemovePrograms != null)
            {
                foreach (AddRemoveProgram program in AddRemovePrograms)
                {
                    stringBuilder.Append(program).Append(
                        Environment.
                            NewLine);
                }
            }

            stringBuilder.Append("LocalServices:").Append(Environment.NewLine);
            if (LocalServices != null)
            {
                foreach (LocalService localService in LocalServices)
                {
                    stringBuilder.Append(localService).Append(
                        Environment.
                            NewLine);
                }
            }

            stringBuilder.Append("FixedDrives:").Append(Environment.NewLine);
            if (FixedDrives != null)
            {
                foreach (DriveInformation driveInformation in FixedDrives)
                {
                    stringBuilder.Append(driveInformation).Append(
                        Environment.
                            NewLine);
                }
            }

            stringBuilder.Append("Sid:").Append(Environment.NewLine);
            if (Sid != null)
            {
                stringBuilder.Append(Sid);
            }

            stringBuilder.Append("OsProductId:").Append(Environment.NewLine);
            if (this.OsProductId != null)
            {
                stringBuilder.Append(this.OsProductId);
            }

            stringBuilder.Append("BuildLabEx:").Append(Environment.NewLine);
            if (this.BuildLabEx != null)
            {
                stringBuilder.Append(this.BuildLabEx);
            }

            stringBuilder.Append("PhysicalDrives:").AppendLine();
            if (this.PhysicalDisk != null)
            {
                foreach (PhysicalDisk physicalDisk in this.PhysicalDisk)
                {
                    stringBuilder.Append(physicalDisk).AppendLine();
                }
            }

            return stringBuilder.ToString();
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("AddRemovePrograms", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public AddRemoveProgram[] AddRemovePrograms
        {
            get
            {
                return this.addRemoveProgramsField;
            }
            set
            {
                this.addRemoveProgramsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("LocalServices", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public LocalService[] LocalServices
        {
            get
            {
                return this.localServicesField;
            }
            set
            {
                this.localServicesField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("FixedDrives", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DriveInformation[] FixedDrives
        {
            get
            {
                return this.fixedDrivesField;
            }
            set
            {
                this.fixedDrivesField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("PhysicalDisk", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public PhysicalDisk[] PhysicalDisk
        {
            get
            {
                return this.physicalDiskField;
            }
            set
            {
                this.physicalDiskField = value;
            }
        }

        /// <remarks/>
        [XmlElementAttribute("HWDevices", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public HWDevice[] HWDevices
        {
            get
            {
                return this.hWDevicesField;
            }
            set
            {
                this.hWDevicesField = value;
            }
        }

        /// <remarks/>
        [XmlElementAttribute("DotNetVersions", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DotNetVersion[] DotNetVersions
        {
            get
            {
                return this.dotNetVersionsField;
            }
            set
            {
                this.dotNetVersionsField = value;
            }
        }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Sid
        {
            get
            {
                return this.sidField;
            }
            set
            {
                this.sidField = value;
            }
        }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string OsProductId
        {
            get
            {
                return this.osProductIdField;
            }
            set
            {
                this.osProductIdField = value;
            }
        }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string BuildLabEx
        {
            get
            {
                return this.buildLabExField;
            }
            set
            {
                this.buildLabExField = value;
            }
        }

        public SecurityIdentifier GetSid()
        {
            if (String.IsNullOrEmpty(Sid))
            {
                return null;
            }
            return new SecurityIdentifier(Sid);
        }
    }
}
