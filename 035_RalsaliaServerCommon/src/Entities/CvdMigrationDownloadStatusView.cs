namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A row of the CvdMigrationDownloadStatusView database view: how far a CVD got downloading a
    /// migration it will apply later (1 failed, 2 downloading, 3 done).
    /// </summary>
    public class CvdMigrationDownloadStatusView
    {
        public virtual long Id { get; set; }

        public virtual int MigrationDownloadOnlyStatus { get; set; }
    }
}
