namespace Ralsalia.Desktop.SDLL
{
    /// <summary>
    /// Exit codes of a client process that the deployment controller reads when the process ends.
    /// </summary>
    public enum ExitCode
    {
        ExitCodeCompletedSuccess = 0
    }
}
