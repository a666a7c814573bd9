namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// One row of a CVD list joined with its users: the CVD and one user profile id (0 for a CVD
    /// with no user).
    /// </summary>
    public class CvdWithOneUserDto
    {
        public long CvdId { get; set; }

        public int UserProfileId { get; set; }
    }
}
