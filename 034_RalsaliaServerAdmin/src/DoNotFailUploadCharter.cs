using System;
using System.Xml;
using System.Xml.Serialization;

namespace Ralsalia.Server.Admin
{
    /// <summary>
    /// The rules under which an upload is not failed, as an administrator writes them to the
    /// "doNotFailUploadRules" setting. The rules are kept as the XML elements and attributes they
    /// are written in, so that reading and writing the charter again keeps all of them.
    /// </summary>
    [Serializable]
    public class DoNotFailUploadCharter
    {
        [XmlAnyAttribute]
        public XmlAttribute[] Attributes { get; set; }

        [XmlAnyElement]
        public XmlElement[] Rules { get; set; }
    }
}
