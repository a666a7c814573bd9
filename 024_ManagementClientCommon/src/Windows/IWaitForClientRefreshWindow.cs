/*
 * Management window contract that only reports whether the user cancelled it.
 */
namespace Management.ClientCommon.Windows
{
    public interface IWaitForClientRefreshWindow : IManagementWindow
    {
        bool IsCancelled { get; }
    }
}
