/*
 * Wraps an integer task number so it can travel as an XML Id attribute and compare by value;
 * ToString and Parse convert it to and from decimal text, so "42" becomes Id 42 and back again.
 */
namespace Ralsalia.Common.SerializedObjects
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class TaskId
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Id { get; set; }

        public static TaskId Parse(string id)
        {
            // int.Parse uses the current culture and throws on null, non-numeric or out-of-range
            // text rather than returning a default.
            return new TaskId(int.Parse(id));
        }

        public TaskId() : this(0)
        {
        }

        public TaskId(int id)
        {
            Id = id;
        }

        public bool Equals(TaskId obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.Id == Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so an instance of a subclass never equals a TaskId.
            if (obj.GetType() != typeof (TaskId)) return false;
            return Equals((TaskId) obj);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Id.ToString();
        }
    }
}
