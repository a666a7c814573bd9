/*
 * Holds a snapshot of one Cvd's layer and runtime state as a binary-serializable set of
 * auto-properties, with ToString summarizing it by PvdId and base image count.
 */
using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    [Serializable]
    public class CvdAppLayerInfo
    {
        public PvdId PvdId { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public ContainerId ContainerId { get; set; }
        public PolicyIdentifier PolicyIdentifier { get; set; }
        public ImageIdentifier ActualBaseImageIdentifier { get; set; }
        public long OperationProgress { get; set; }
        public long Attributes { get; set; }
        public ImageVersion MachineVersion { get; set; }
        public ImageIdentifier[] BaseImages { get; set; }
        public DateTime ConnectTime { get; set; }
        public DateTime LastUploadTime { get; set; }
        public Int32 OsVersion { get; set; }

        public ContainerServiceStatusInfo Status { get; set; }

        public override string ToString()
        {
            // LayerCount is the length of BaseImages, so BaseImages must be set before ToString
            // runs or it throws NullReferenceException.
            return string.Format("[Cvd: {0}, LayerCount: {1}]", PvdId,BaseImages.Length);
        }
    }
}
