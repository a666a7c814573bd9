/*
 * XML-shaped property bag for move-CVD progress; XmlUtils reads it in
 * TaskSerializedStateToLatestUpgrader, which copies it field by field into
 * MoveCvdSerializableState.
 */
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState.OldStates
{
    public class MoveCvdOldSerializableState
    {
        public TaskId TaskId { get; set; }
        public TaskState CurrState { get; set; }
        public int CurrCvdIndex { get; set; }
        public PvdId[] CvdIds { get; set; }
        public int SourceVolumeId { get; set; }
        public int TargetVolumeId { get; set; }
        /// <summary>
        /// Plural here; it maps to the singular-named originalContainerState field of
        /// MoveCvdSerializableState.
        /// </summary>
        public DeviceState[] OriginalContainersState { get; set; }
        public string LastCopied { get; set; }
        public long CurrCvdProgress { get; set; }
        public long CurrCvdSize { get; set; }
        public ImageIdentifier[] BisToClone { get; set; }
        public bool AutoSelectVolume { get; set; }
    }
}
