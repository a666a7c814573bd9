using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// A CVD and the base image it is to get.
    /// </summary>
    public class AssignmentPair
    {
        public Pvd Cvd { get; set; }

        public BaseImage BaseImage { get; set; }
    }
}
