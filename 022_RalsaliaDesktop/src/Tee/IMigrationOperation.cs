/*
 * Five parameterless migration steps covering start, resume, low disk space and two finishes.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IMigrationOperation
    {
        void MigrationAction();
        void ResumeMigration();
        void MigrationNotEnoughDiskSpaceAction();
        void FinishMigration();
        void FinishMigrationWarmup();
    }
}
