namespace Ralsalia.Agent
{
    /// <summary>
    /// Agent state types
    /// </summary>
    public enum StateType
    {
        /// <summary>
        /// Connected state - when the agent is connected and ready, but no other activities excepts file or image listing. 
        /// </summary>
        Connected,

        /// <summary>
        /// Disconnected state - when the agent is disconnected, a call to Connect will make the agent move to authenticating state.
        /// </summary>
        Disconnected,

        /// <summary>
        /// Authenticating state - when the agent is trying to authenticate with the server.
        /// </summary>
        Authenticating,

        /// <summary>
        /// Restoring (full image download/upload) state - when the agent is restoring its full image, no other activities is allowed except restoring.
        /// </summary>
        Restoring,

        /// <summary>
        /// Downloading state - when the agent is downloading(only) new/changed files from the server.
        /// </summary>
        Downloading,

        /// <summary>
        /// Uploading state - when the agent has updated/added/removed files that need to be uploaded to the server.
        /// </summary>
        Uploading,

        /// <summary>
        /// Resuming restore download state - when the agent is resuming a restore-download (after a disconnection).
        /// </summary>
        RestoringDownload,

        /// <summary>
        /// Resuming restore upload state - when the agent is resuming a restore-upload (after a disconnection).
        /// </summary>
        RestoringUpload,
    }
}
