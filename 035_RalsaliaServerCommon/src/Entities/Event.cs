/*
 * Represents one logged event as a persistable entity that keeps identifiers as raw nullable
 * numbers and enum values as bytes, wrapping them in typed id objects only at the property
 * boundary. Both constructors and both time setters reject any DateTime whose Kind is not UTC, and
 * the time getters re-label stored values as UTC so readers always get a UTC kind.
 * Long-description parameters are joined into one semicolon-separated string on construction and
 * split back with DeserializeParams. Equality and hashing cover every stored field, with the
 * description codes compared by their Id.
 */
using System;
using System.Text;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    public class Event
    {
        /// <summary>
        /// Zero means the event has no id yet; EventId maps it to null and back.
        /// </summary>
        private long id;
        /// <summary>
        /// Nullable ids stay null when not given; the first constructor never sets cvdId,
        /// baseImageId or policyId.
        /// </summary>
        private long? containerId;
        private long? cvdId;
        private int? baseImageId;
        private int? policyId;
        /// <summary>
        /// The constructors cast the EventType and EventSeverity enums down to bytes here and in
        /// severity, so those enum values must fit in a byte to be kept unchanged.
        /// </summary>
        private byte eventType;
        private string source;
        private byte severity;
        private DateTime startTime;
        private DateTime lastTime;
        private bool ack;
        private ShortDescriptionCode shortDescription;
        private LongDescriptionCode longDescription;
        private string exceptionDescription;
        /// <summary>
        /// Holds the long-description parameters joined by ';', or null when the constructor got a
        /// null array.
        /// </summary>
        private string longDescriptionParams;
        /// <summary>
        /// Starts at 0 in both constructors; nothing in this class changes it afterwards.
        /// </summary>
        private int counter;

        public virtual string LongDescriptionParams
        {
            get { return longDescriptionParams; }
            set { longDescriptionParams = value; }
        }

        [Obsolete("Only required for NHibernate compatibility")]
        public virtual long Id
        {
            get { return id; }
            set { id = value; }
        }

        public virtual int Counter
        {
            get { return counter; }
            set { counter = value; }
        }

        public virtual string ExceptionDescription
        {
            get { return exceptionDescription; }
            set { exceptionDescription = value; }
        }

        public virtual EventId EventId
        {
            // A stored id of 0 reads as null, and setting null writes 0 back.
            get { return id == 0 ? null : new EventId(id); }
            set { id = value == null ? 0 : value.Id; }
        }

        public virtual ContainerId ContainerId
        {
            // Builds a new ContainerId wrapper on every read; null when no container id is stored.
            get { return containerId != null ? new ContainerId(containerId.Value) : null; }
            set { containerId = value == null ? (long?) null : value.Id; }
        }

        /// <summary>
        /// Typed as PvdId but backed by cvdId, mapped to and from null the same way as ContainerId.
        /// </summary>
        public virtual PvdId CvdId
        {
            get { return cvdId != null ? new PvdId(cvdId.Value) : null; }
            set { cvdId = value == null ? (long?) null : value.Id; }
        }

        public virtual byte EventType
        {
            get { return eventType; }
            set { eventType = value; }
        }

        public virtual string Source
        {
            get { return source; }
            set { source = value; }
        }

        public virtual byte Severity
        {
            get { return severity; }
            set { severity = value; }
        }

        public virtual DateTime StartTime
        {
            get
            {
                // A non-UTC value, e.g. the Unspecified kind of default(DateTime), is re-labelled
                // as UTC with the same ticks and no time-zone conversion, and the field is
                // overwritten so this happens only once.
                if (startTime.Kind != DateTimeKind.Utc)
                {
                    startTime = new DateTime(startTime.Ticks, DateTimeKind.Utc);
                }
                return startTime;
            }

            set
            {
                // Validate throws before the assignment, so a Local or Unspecified value leaves
                // the old time in place.
                Validate(value);
                startTime = value;
            }
        }

        public virtual DateTime LastTime
        {
            get
            {
                // Same re-labelling as StartTime: the stored ticks are taken to be UTC already.
                if (lastTime.Kind != DateTimeKind.Utc)
                {
                    lastTime = new DateTime(lastTime.Ticks, DateTimeKind.Utc);
                }
                return lastTime;
            }

            set
            {
                Validate(value);
                lastTime = value;
            }
        }

        public virtual bool Ack
        {
            get { return ack; }
            set { ack = value; }
        }

        public virtual ShortDescriptionCode ShortDescription
        {
            get { return shortDescription; }
            set { shortDescription = value; }
        }

        public virtual LongDescriptionCode LongDescription
        {
            get { return longDescription; }
            set { longDescription = value; }
        }

        public Event()
        {
        }

        /// <summary>
        /// Start and last time both begin at the given time and the counter at 0; Validate runs
        /// first, so a non-UTC time throws before any field is set.
        /// </summary>
        public Event(long? containerId, EventType eventType, string eventSource,
                     EventSeverity eventSeverity, DateTime universalTime,
                     ShortDescriptionCode shortDescription, LongDescriptionCode longDescription,
                     string exceptionDescription, bool ack, params string[] longDescriptionParams)
        {
            Validate(universalTime);
            this.containerId = containerId;
            this.eventType = (byte) eventType;
            this.source = eventSource;
            this.severity = (byte) eventSeverity;
            this.startTime = universalTime;
            this.lastTime = universalTime;
            this.counter = 0;
            this.shortDescription = shortDescription;
            this.longDescription = longDescription;
            this.ack = ack;
            this.exceptionDescription = exceptionDescription;
            this.longDescriptionParams = SerializeParams(longDescriptionParams);
        }

        /// <summary>
        /// Same as the shorter constructor but also records the cvd, base-image and policy ids.
        /// </summary>
        public Event(long? containerId, long? cvdId, int? baseImageId, int? policyId,
                     EventType eventType, string eventSource,
                     EventSeverity eventSeverity, DateTime universalTime,
                     ShortDescriptionCode shortDescription, LongDescriptionCode longDescription,
                     string exceptionDescription, bool ack, params string[] longDescriptionParams)
        {
            Validate(universalTime);
            this.cvdId = cvdId;
            this.containerId = containerId;
            this.baseImageId = baseImageId;
            this.policyId = policyId;
            this.eventType = (byte) eventType;
            this.source = eventSource;
            this.severity = (byte) eventSeverity;
            this.startTime = universalTime;
            this.lastTime = universalTime;
            this.counter = 0;
            this.shortDescription = shortDescription;
            this.longDescription = longDescription;
            this.ack = ack;
            this.exceptionDescription = exceptionDescription;
            this.longDescriptionParams = SerializeParams(longDescriptionParams);
        }

        public override string ToString()
        {
            // containerId is printed under the device-id label, and null ids print as empty text.
            return String.Format(
                "[device-id={0},cvd-id={1},base-image-id={2},policy-id={3},event-eventType={4},event-source={5},event-severity={6},time={7},short-description={8},long-description={9},ack={10}]",
                containerId, cvdId, baseImageId, policyId, EventType, Source, Severity, StartTime,
                ShortDescription, LongDescription, Ack);
        }

        /// <summary>
        /// Throws InvalidOperationException naming the rejected Kind; called by both constructors
        /// and both time setters.
        /// </summary>
        private static void Validate(DateTime universalTime)
        {
            if (universalTime.Kind != DateTimeKind.Utc)
            {
                // Time zone will not be stored!
                throw new InvalidOperationException("DateTime argument kind is " + universalTime.Kind +
                                                    ", and not not " + DateTimeKind.Utc);
            }
        }

        private const char DELIMITER = ';';

        /// <summary>
        /// Joins the parameters in order with ';', e.g. {"a","b","c"} becomes "a;b;c"; a null array
        /// gives null and an empty array an empty string. A parameter that itself contains ';'
        /// comes back as extra pieces from DeserializeParams.
        /// </summary>
        private static string SerializeParams(params string[] strParams)
        {
            if (strParams == null)
            {
                return null;
            }

            StringBuilder result = new StringBuilder();
            foreach (string str in strParams)
            {
                // The delimiter is added only once the builder holds text, so none precedes the
                // first item.
                if (result.Length != 0)
                {
                    result.Append(DELIMITER);
                }
                result.Append(str);
            }

            return result.ToString();
        }

        /// <summary>
        /// Splits on ';', e.g. "a;b;c" gives three items; null gives null and an empty string one
        /// empty item.
        /// </summary>
        public static string[] DeserializeParams(string paramsStrings)
        {
            if (paramsStrings == null)
            {
                return null;
            }

            return paramsStrings.Split(DELIMITER);
        }

        /// <summary>
        /// Source, exception text and the parameter string go through the static Equals, so two
        /// nulls count as equal.
        /// </summary>
        public virtual bool Equals(Event other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return other.id == id && other.containerId.Equals(containerId) && other.cvdId.Equals(cvdId) && other.baseImageId.Equals(baseImageId) && other.policyId.Equals(policyId) && other.eventType == eventType && Equals(other.source, source) && other.severity == severity && other.startTime.Equals(startTime) && other.lastTime.Equals(lastTime) && other.ack.Equals(ack) && Equals(other.shortDescription.Id, shortDescription.Id) && Equals(other.longDescription.Id, longDescription.Id) && Equals(other.exceptionDescription, exceptionDescription) && Equals(other.longDescriptionParams, longDescriptionParams) && other.counter == counter;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact Event type, so an instance of any subclass never equals a plain
            // Event.
            if (obj.GetType() != typeof (Event)) return false;
            return Equals((Event) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-by-397 steps wrap on overflow instead of throwing; each
            // field is folded in as result*397 XOR its hash, with null fields adding 0.
            unchecked
            {
                int result = id.GetHashCode();
                result = (result*397) ^ (containerId.HasValue ? containerId.Value.GetHashCode() : 0);
                result = (result*397) ^ (cvdId.HasValue ? cvdId.Value.GetHashCode() : 0);
                result = (result*397) ^ (baseImageId.HasValue ? baseImageId.Value : 0);
                result = (result*397) ^ (policyId.HasValue ? policyId.Value : 0);
                result = (result*397) ^ eventType.GetHashCode();
                result = (result*397) ^ (source != null ? source.GetHashCode() : 0);
                result = (result*397) ^ severity.GetHashCode();
                result = (result*397) ^ startTime.GetHashCode();
                result = (result*397) ^ lastTime.GetHashCode();
                result = (result*397) ^ ack.GetHashCode();
                result = (result*397) ^ (shortDescription != null ? shortDescription.GetHashCode() : 0);
                result = (result*397) ^ (longDescription != null ? longDescription.GetHashCode() : 0);
                result = (result*397) ^ (exceptionDescription != null ? exceptionDescription.GetHashCode() : 0);
                result = (result*397) ^ (longDescriptionParams != null ? longDescriptionParams.GetHashCode() : 0);
                result = (result*397) ^ counter;
                return result;
            }
        }
    }
}
