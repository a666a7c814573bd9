namespace Ralsalia.Common.Events {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("appImageCreatorTool", "1.0.0.0")]
    [Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="Ralsalia.Common.Events")]
    public enum LicenseFaultCode : long {
        LICENSE_EXPIRED = 0,

        LICENSE_VOLUME_MALFUNCTION = 1,

        LICENSE_FLEX_REQUIRED = 2,

        LICENSE_FLEX_TRIAL_UPDATED = 3,
    }
}
