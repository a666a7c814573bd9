using System;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The user profiles the service keeps in UserProfiles.xml.
    /// </summary>
    [Serializable]
    [XmlRoot(IsNullable = false, Namespace = "")]
    public class UserProfiles
    {
        [XmlElement("Profiles")]
        public UserProfile[] Profiles { get; set; }
    }
}
