/*
 * Wraps a single LicenseFaultCode that is fixed at construction and exposed read-only through
 * FaultCode.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Ralsalia.Common.Events;

namespace Ralsalia.Management.Common {
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DesignerCategory("code")]
    [DebuggerStepThrough]
    [Serializable]
    public class LicenseFault
    {
        /// <summary>
        /// There is no setter and no parameterless constructor, so the code can be set only through
        /// the constructor.
        /// </summary>
        private readonly LicenseFaultCode code;

        public LicenseFault(LicenseFaultCode code)
        {
            this.code = code;
        }

        public LicenseFaultCode FaultCode
        {
            get
            {
                return code;
            }
        }
    }
}
