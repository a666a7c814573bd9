namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    public enum CvdObjectFetchStatus
    {
        Fetched,
        ObjectIsMissing,
        ReadStorageFailure
    }
}
