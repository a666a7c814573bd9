/*
 * Describes a group by its id, role and name for XML transport. It stores the id as a plain int
 * and wraps it in a GroupId on each read. Instances come from the parameterless constructor used
 * by serializers, a name-and-role constructor, or a copy constructor.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class GroupInfo
    {
        /// <summary>
        /// Each get builds a new GroupId, so it is never null, and an unset group reads as id 0.
        /// The setter dereferences its value and needs a non-null GroupId.
        /// </summary>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public GroupId GroupId
        {
            get
            {
                return new GroupId(id);
            }
            set
            {
                this.id = value.Id;
            }
        }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RoleId RoleId
        {
            get;set;
        }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Name
        {
            get;set;
        }

        public GroupInfo() { }

        /// <summary>
        /// Leaves id at its default of 0.
        /// </summary>
        public GroupInfo(string name, RoleId roleId)
        {
            Name = name;
            RoleId = roleId;
        }

        public GroupInfo(GroupInfo groupInfo)
        {
            // The RoleId is carried over, so the copy keeps the source's role. A source with no
            // assigned id reads as GroupId 0, which is copied as well.
            if (groupInfo.GroupId != null)
                this.id = groupInfo.GroupId.Id;
            this.Name = groupInfo.Name;
            this.RoleId = groupInfo.RoleId;
        }

        public override string ToString()
        {
            return string.Format("[id={0},name={1},role={2}]", GroupId, Name, RoleId);
        }

        private int id;
    }
}
