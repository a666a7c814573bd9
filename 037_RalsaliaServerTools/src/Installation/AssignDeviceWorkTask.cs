using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>
    /// The saved state of the version 2.0 assign-device work task, into whose XML form step 15
    /// rewrites the older ';'-separated one.
    /// </summary>
    public class AssignDeviceWorkTask
    {
        /// <summary>
        /// The task's step, kept as the number the older form holds (its names are not in the
        /// tree).
        /// </summary>
        public enum State
        {
        }

        public class SerializableState
        {
            public PvdId CvdId { get; set; }

            public ContainerId ContainerId { get; set; }

            public ImageIdentifier LayerIdentifier { get; set; }

            public ImageIdentifier BiIdentifier { get; set; }

            public TaskId Id { get; set; }

            [XmlIgnore]
            public State CurrentState { get; set; }

            [XmlElement("CurrentState")]
            public int CurrentStateNumber
            {
                get { return (int)CurrentState; }
                set { CurrentState = (State)value; }
            }
        }
    }
}
