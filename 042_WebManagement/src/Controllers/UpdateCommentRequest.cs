namespace Web.Management.Controllers
{
    /// <summary>
    /// The new comment of one CVD.
    /// </summary>
    public class UpdateCommentRequest
    {
        public long CvdId { get; set; }
        public string Comment { get; set; }
    }
}
