using System;
using System.Runtime.Serialization;
using DocAttributes;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// This class holds all the relevant details of a given CVD.
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class CvdDetails
    {

        /// <summary>
        /// The field initializer gives State a default of Others, so a CvdDetails built in code
        /// reports Others until set. The DataContractSerializer does not run field initializers
        /// when deserializing, so a received object whose payload omits State holds the enum's zero
        /// value instead.
        /// </summary>
        private ClientState state = Web.Management.MirageApi.Types.ClientState.Others;
        

        /// <summary>
        /// Gets or sets the CVD id.
        /// </summary>
        [DataMember]
        public Id Id { get; set; }

        /// <summary>
        /// Gets or sets the Device id.
        /// </summary>
        [DataMember]
        public Id DeviceId { get; set; }

        /// <summary>
        /// Gets or sets the Policy id.
        /// </summary>
        [DataMember]
        [Obsolete]
        public Id PolicyId { get; set; }

        /// <summary>
        /// Gets or sets the policy image id.
        /// </summary>
        [DataMember]
        [Since("5.2.0")]
        public ImageId PolicyImageId { get; set; }

        /// <summary>
        /// Gets or sets the connected.
        /// </summary>
        [DataMember]
        public bool Connected { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        [DataMember]
        [Obsolete]
        public ClientState State
        {
            // State is obsolete and sits beside the string ClientState property. Clients that read
            // only the newer member will not see values written here.
            get { return state; }
            // Any ClientState value is stored unchecked, including values outside the defined
            // names.
            set { state = value; }
        }

        /// <summary>
        /// Gets or sets the Client state.
        /// </summary>
        [Since("5.3.0")]
        [DataMember]
        public string ClientState { get; set; }


        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the operation progress in percentage.
        /// </summary>
        [DataMember]
        public long OperationProgress { get; set; }

        /// <summary>
        /// Gets or sets the base image id.
        /// </summary>
        [DataMember]
        public ImageId BaseImageId { get; set; }

        /// <summary>
        /// Gets or sets the last connected time.
        /// </summary>
        [DataMember]
        public DateTime LastConnectedTime { get; set; }


        /// <summary>
        /// Gets or sets the last upload time.
        /// </summary>
        [Since("5.3.0")]
        [DataMember]
        public DateTime LastUploadTime { get; set; }


        /// <summary>
        /// Gets or sets the machine version.
        /// </summary>
        [DataMember]
        public ImageVersion MachineVersion { get; set; }

        /// <summary>
        /// Gets or sets the client events registered in this machine.
        /// </summary>
        [Obsolete]
        [DataMember]
        public ClientEvent[] ClientEvents { get; set; }

        /// <summary>
        /// Gets or sets the operating system of the device.
        /// </summary>
        [Since("5.3.0")]
        [DataMember]
        public string Os { get; set; }

        /// <summary>
        /// Gets or sets the ids of the different App Layers assigned to this CVD
        /// as well as their version numbers.
        /// </summary>
        [Since("5.5.0")]
        [DataMember]
        public ImageId[] AppLayerImageIds { get; set; }
    }
}
