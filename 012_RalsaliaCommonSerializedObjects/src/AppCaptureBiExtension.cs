/*
 * Two serializable data holders: one pairs a TaskInfo with a list of layer entries, and each entry
 * carries an image identifier, a status flag and a name; the task's ToString calls each entry's
 * ToString to build a single line.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Common.SerializedObjects
{
    [System.Serializable]
    public class AppCaptureTaskInfo
    {
        public TaskInfo TaskInfo { get; set; }
        public IList<AppCaptureBiExtension> BiExtensions { get; set; }

        public override string ToString()
        {
            // Each entry is followed by ";", so two entries A and B give "A;B;" and an empty list
            // gives "". BiExtensions must be set, or both this step and Count fail.
            var biExtensionsStr = BiExtensions.Aggregate("", (current, bi) => current + (bi + ";"));
            return string.Format("[TaskInfo:{0}, Layer count:{1}, Layer details:[{2}]]",
                                 TaskInfo, BiExtensions.Count, biExtensionsStr);
        }
    }

    [System.Serializable]
    public class AppCaptureBiExtension
    {
        public ImageIdentifier ImageId { get; set; }
        public bool BiStatus { get; set; }
        public string BiName { get; set; }

        public override string ToString()
        {
            return string.Format("[BiName:{0}, ImageId:{1}, BiStatus:{2}]",
                                 BiName, ImageId, BiStatus);
        }
    }
}
