using Ralsalia.Management.Common;

namespace Web.Management.Models
{
    /// <summary>
    /// A CVD's management info together with the properties of its device.
    /// </summary>
    public class CvdFullProperties : ICvdFullProperties
    {
        public ManagementCvdInfo CvdInfo { get; set; }
        public IDeviceProperties DeviceProp { get; set; }
    }
}
