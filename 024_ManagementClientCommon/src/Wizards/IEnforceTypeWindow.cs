namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IEnforceTypeWindow        
    /// </summary>
    public interface IEnforceTypeWindow : Windows.IManagementWindow
    {
        /// <summary>
        /// Read-only user choice offered by this window.
        /// </summary>
        bool MCleanup { get; }

        /// <summary>
        /// Write-only text that explains the enforcement choice.
        /// </summary>
        string EnforceTypeMessage { set; }
    }
}
