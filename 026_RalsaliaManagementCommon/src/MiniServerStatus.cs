/*
 * Carries four int counts, PendingContainers, ProblematicCvds, TotalServers and ServersUp, as
 * attributes of a root element named after the class. It has only auto-properties and no logic, so
 * all four default to 0.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Management.Common
{
    [Serializable]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]    
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    public class MiniServerStatus    
    {
        [XmlAttribute]
        public int PendingContainers { get; set; }

        [XmlAttribute]
        public int ProblematicCvds { get; set; }

        [XmlAttribute]
        public int TotalServers { get; set; }

        [XmlAttribute]
        public int ServersUp { get; set; }        
    }
}
