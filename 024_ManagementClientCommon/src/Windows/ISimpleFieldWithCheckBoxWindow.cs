namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// ISimpleFieldWithCheckBoxWindow        
    /// </summary>
    public interface ISimpleFieldWithCheckBoxWindow : ISimpleFieldWindow, IManagementWindow
    {
        /// <summary>
        /// Reads or forces the state of the extra check box; its meaning is up to the presenter.
        /// </summary>
        bool CheckBoxSelected
        {
            get;
            set;
        }
    }

}
