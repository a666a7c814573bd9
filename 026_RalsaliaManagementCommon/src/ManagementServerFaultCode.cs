/*
 * Carries the detail of a FaultException<ManagementServerFaultCode>: major and minor server event
 * codes, format parameters, severity, an exception object, and optional CVD and container ids. The
 * shorter constructors chain to fuller ones and default severity to Critical and the exception to
 * null. The first two constructors leave CvdId and ContainerId null. MajorCodeString and
 * MinorCodeString turn the codes into text through EventCode, and MinorCodeString fills the
 * description's placeholders from Parameters. Both properties return a fixed message when lookup
 * or formatting throws, and GetExceptionDescription does the same work starting from a caught
 * fault exception.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Ralsalia.Common.Events;
using Ralsalia.Common.Resources;

namespace Ralsalia.Management.Common
{
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DesignerCategory("code")]
    [DebuggerStepThrough]
    [Serializable]
    public class ManagementServerFaultCode
    {
        private readonly long? containerId;
        private readonly ServerEventMajorCode majorCode;
        private readonly ServerEventMinorCode minorCode;
        private readonly string[] parameters;
        private readonly EventSeverity severity;
        private readonly long? cvdId;
        

        [XmlAttribute]
        public string[] Parameters
        {
            get
            {
                return parameters;
            }
        }

        [XmlAttribute]
        public ServerEventMajorCode MajorCode
        {
            get
            {
                return majorCode;
            }
        }

        [XmlAttribute]
        public ServerEventMinorCode MinorCode
        {
            get
            {
                return minorCode;
            }
        }

        [XmlAttribute]
        public EventSeverity Severity
        {
            get
            {
                return severity;
            }
        }
        
        /// <summary>
        /// Unlike the readonly fields above, the exception can be replaced after construction
        /// through its setter.
        /// </summary>
        private Object exception;

        
        public Object Exception
        {
            get
            {
                return exception;
            }
            set
            {
                exception = value;
            }
        }

        [XmlAttribute]
        public long? CvdId
        {
            get { return cvdId; }
        }

        [XmlAttribute]
        public long? ContainerId {
            get {
                return containerId;
            }
        }

        /// <summary>
        /// params lets callers pass the message arguments inline; for example, passing "a" and "b"
        /// gives Parameters {"a","b"}.
        /// </summary>
        public ManagementServerFaultCode(ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] parameters)
            : this(majorCode, minorCode, parameters, EventSeverity.Critical, null)
        { }

        public ManagementServerFaultCode(ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, string[] parameters, EventSeverity severity, Exception exception)
        {
            this.majorCode = majorCode;
            this.minorCode = minorCode;
            this.parameters = parameters;
            this.severity = severity;
            this.exception = exception;
        }

        /// <summary>
        /// A fault about one CVD, as the explorer raises it; a null pvdId leaves CvdId empty.
        /// </summary>
        public ManagementServerFaultCode(Ralsalia.Common.SerializedObjects.PvdId pvdId, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] parameters)
            : this(null, pvdId == null ? (long?)null : pvdId.Id, majorCode, minorCode, parameters, EventSeverity.Critical, null)
        { }

        /// <summary>
        /// The pvdId argument is stored in cvdId and exposed as CvdId.
        /// </summary>
        public ManagementServerFaultCode(long? containerId, long? pvdId, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, string[] parameters, EventSeverity severity, Exception exception)
        {
            this.containerId = containerId;
            this.majorCode = majorCode;
            this.minorCode = minorCode;
            this.parameters = parameters;
            this.severity = severity;
            this.exception = exception;
            cvdId = pvdId;
        }

        public override string ToString()
        {
            // Both code strings catch their own failures, so ToString does not throw on a failed
            // lookup.
            return String.Format("Major: [{0}], Minor: [{1}]", MajorCodeString, MinorCodeString);
        }

        public static string GetExceptionDescription(Exception e)
        {
            // Requires e to be a FaultException<ManagementServerFaultCode>; any other exception
            // fails this cast, which sits outside the try.
            String eventDescription = EventCode.GetLongDescription((long)((System.ServiceModel.FaultException<ManagementServerFaultCode>) e).
                Detail.MinorCode);
            try
            {
                // A FormatException from placeholders beyond the parameter count, or an
                // ArgumentNullException from null Parameters, falls to the catch, which returns
                // the unformatted description.
                return String.Format(eventDescription, ((System.ServiceModel.FaultException<ManagementServerFaultCode>) e).Detail.Parameters);
            }
            catch (Exception)
            {
                return eventDescription;
            }

        }

        public string MajorCodeString
        {
            get
            {
                try
                {
                    return EventCode.GetShortDescription((long)MajorCode);
                }
                catch(Exception)
                {
                    return "failed getting event short/long description";
                }

            }
        }

        public string MinorCodeString
        {
            get
            {
                try
                {

                    string eventDescription = EventCode.GetLongDescription((long)MinorCode);
                    // Example: "Disk {0} full" with Parameters {"C"} becomes "Disk C full". With
                    // null or empty Parameters the raw text is returned without formatting.
                    return Parameters != null && Parameters.Length > 0 ? String.Format(eventDescription, Parameters) : eventDescription;
                }
                catch (Exception)
                {
                    return "failed getting event short/long description";
                }
            }
        }
    }
}
