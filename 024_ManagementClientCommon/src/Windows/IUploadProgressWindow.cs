namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IUploadProgressWindow        
    /// </summary>
    public interface IUploadProgressWindow : IManagementWindow
    {
        /// <summary>
        /// Sets the upload progress.
        /// </summary>
        float Progress
        {
            // Write-only float; the contract does not fix the range, so the caller and the window
            // must agree on the scale.
            set;
        }

        /// <summary>
        /// Polled by the presenter during the upload; no event signals cancellation.
        /// </summary>
        bool IsCancelled {get;}
        
    }

}
