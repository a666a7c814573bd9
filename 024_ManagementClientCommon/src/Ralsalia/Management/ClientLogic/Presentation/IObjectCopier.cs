/*
 * Contract for copying property values from one existing instance onto another of the same type.
 */
namespace Ralsalia.Management.ClientLogic.Presentation
{
    public interface IObjectCopier<T>
    {
        void CopyProperties(T src, T dst);
    }
}
