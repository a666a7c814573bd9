/*
 * Adds toolbar buttons that take a name, an icon and a callback, with an optional position index.
 */
namespace Management.ClientCommon
{
    public interface IContainerWithToolbarControl : IContainerControl
    {
        IButton AddToolbarButton(string name, ToolbarIcon icon, System.Action actionEventRaiser);
        IButton AddToolbarButton(int index, string name, ToolbarIcon icon, System.Action actionEventRaiser);
    }
}
