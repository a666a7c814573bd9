using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using DocAttributes;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// This class holds all the relevant details of a given device.
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class DeviceDetails
    {
        /// <summary>
        /// Gets or sets the device id.
        /// </summary>
        [DataMember]
        public Id Id { get; set; }

        /// <summary>
        /// Gets or sets the device name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the device user.
        /// </summary>
        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the operating system version of this device.
        /// The OsVersion field is no longer populated by the server for
        /// versions of Mirage >= 5.3.0.
        /// Please use the information in the Os field instead.
        /// </summary>
        [DataMember]
        [Obsolete]
        public OsVersion OsVersion { get; set; }


        /// <summary>
        /// Gets or sets the operating system of the device.
        /// </summary>
        [Since("5.3.0")]
        [DataMember]
        public string Os { get; set; }

        /// <summary>
        /// Gets or sets the vendor name of the device.
        /// </summary>
        [DataMember]
        public string VendorName { get; set; }

        /// <summary>
        /// Gets or sets the model name of the device.
        /// </summary>
        [DataMember]
        public string ModelName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device is connected.
        /// </summary>
        [DataMember]
        public bool Connected { get; set; }

        /// <summary>
        /// Gets or sets the last connected time.
        /// </summary>
        [DataMember]
        public DateTime LastConnectedTime { get; set; }

        /// <summary>
        /// Gets or sets the operation time (T_X_TIME).
        /// </summary>
        [DataMember]
        public DateTime OperationTime
        {
            // No member here relates OperationTime to LastConnectedTime. Both are plain DateTime
            // values that default to DateTime.MinValue when the server sends nothing.
            get;
            set;
        }
    }
}
