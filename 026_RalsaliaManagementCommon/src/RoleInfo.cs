/*
 * Carries a security role's identifier, name, description, fixed flag and permission list as an
 * XML-serializable object, with equality and hashing based on its private fields. The identifier
 * is kept as a bare int and wrapped in a RoleId only when it is read.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    [Serializable]
    [System.ComponentModel.DesignerCategory("code")]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [System.Diagnostics.DebuggerStepThrough]
    [XmlType(AnonymousType = true)]
    public class RoleInfo
    {
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual RoleId RoleId
        {
            // Each read builds a new RoleId from the stored int, and the setter keeps only
            // value.Id, so the RoleId object passed in is not retained.
            get { return new RoleId(id); }
            set { id = value.Id; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual bool IsFixedRole
        {
            get { return this.isFixedRole; }
            set { this.isFixedRole = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual PermissionsListInfo PermissionsList
        {
            get
            {
                // The list is created on first read, so the getter never returns null even when
                // none was set or deserialized; a null assigned through the setter is replaced
                // again on the next read.
                if (permissionsList == null)
                {
                    permissionsList = new PermissionsListInfo();
                }
                return permissionsList;
            }
            set
            {
                this.permissionsList = value;
            }
        }

        public override string ToString()
        {
            return string.Format("[id={0},name={1}]", RoleId.Id, Name);
        }

        public bool Equals(RoleInfo other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Compares the private fields rather than the properties, so a role whose list was
            // never read (null field) differs from one holding an empty list. The two-argument
            // Equals here is object.Equals, which handles null names, descriptions and lists.
            return other.id == id && Equals(other.name, name) && Equals(other.description, description) && Equals(other.isFixedRole, isFixedRole) && Equals(other.permissionsList, permissionsList);
        }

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
            // The exact-type test means an instance of a derived class never equals a RoleInfo
            // here.
            if (obj.GetType() != typeof (RoleInfo))
            {
                return false;
            }
            return Equals((RoleInfo) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes only the id, which every pair of equal roles shares; unchecked lets large
                // ids wrap, and id 3, for example, gives 1191.
                return id * 397;
            }
        }

        #region Private members
        private int id;
        private string name;
        private string description;
        private bool isFixedRole;
        private PermissionsListInfo permissionsList;        
        #endregion
    }
}
