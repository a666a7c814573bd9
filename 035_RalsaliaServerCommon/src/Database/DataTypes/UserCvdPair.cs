using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Database.DataTypes
{
    /// <summary>
    /// A quick search hit: a CVD, a user of it as shown to the administrator, and its device.
    /// </summary>
    public class UserCvdPair
    {
        public Pvd Cvd { get; set; }

        public string User { get; set; }

        public ContainerId DeviceId { get; set; }
    }
}
