namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>
    /// The exit codes of the installation tools, as the other installation steps return them
    /// (SetDatabaseValuesLogic): 0 success, 1 failure, 2 usage.
    /// </summary>
    public enum InstallationErrorCodes
    {
        Success = 0,
        Failure = 1,
        UsageError = 2
    }
}
