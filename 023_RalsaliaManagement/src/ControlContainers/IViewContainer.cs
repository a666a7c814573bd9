/*
 * Contract for a view host that exposes its container control and can be closed.
 */
using Management.ClientCommon;

namespace Ralsalia.Management.ControlContainers
{
    public interface IViewContainer
    {
        IContainerControl ContainerControl { get; }
        void Close();
    }
}
