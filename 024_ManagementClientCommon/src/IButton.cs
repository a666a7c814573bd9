/*
 * Button handle, as returned by AddToolbarButton, whose enabled state is readable and settable.
 */
namespace Management.ClientCommon
{
    public interface IButton
    {
        bool IsEnabled { get; set; }
    }
}
