using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities {
    /// <summary>
    /// This class represents a BI Rules file.
    /// A BI Rules file contains rules that define the base image compliance mode of operation.
    /// </summary>
    public class BiRulesDetails {
        private int id;
        private string name;
        private string description;
        private string path;
        private int status;
        private bool obsolete;
        private DateTime creationDate;
        private byte[] image;

        public virtual byte[] Image {
            get {
                return image;
            }
            set {
                image = value;
            }
        }

        public virtual DateTime CreationDate {
            get {
                return creationDate;
            }
            set {
                creationDate = value;
            }
        }

        public virtual string Description {
            get {
                return description;
            }
            set {
                description = value;
            }
        }

        /// <summary>
        /// The name of the BI Rules file.
        /// </summary>
        public virtual string Name {
            get {
                return name;
            }
            set {
                name = value;
            }
        }

        /// <summary>
        /// The path of the BI Rules file.
        /// </summary>
        public virtual string Path {
            get {
                return path;
            }
            set {
                path = value;
            }
        }

        /// <summary>
        /// The id of the BI Rules file.
        /// </summary>
        public virtual BIRulesId BiRulesId {
            get {
                // Only the numeric Id is stored, and each read builds a new BIRulesId from it.
                return new BIRulesId(id);
            }
            set {
                // Keeps value.Id only.
                id = value.Id;
            }
        }

        public virtual BiRulesStatus Status {
            get {
                // Stored as int and cast both ways without checking that the value is a defined
                // BiRulesStatus.
                return (BiRulesStatus)status;
            }
            set {
                status = (int)value;
            }
        }

        public virtual bool Obsolete {
            get {
                return obsolete;
            }
            set {
                obsolete = value;
            }
        }

        /// <summary> Returns a string that represents the current object. </summary>
        public override string ToString() {
            // Status prints by enum name when defined and as a number otherwise. A null name
            // prints as empty.
            return String.Format("[id={0},name={1},status={2}]", id, name, Status);
        }
    }
}
