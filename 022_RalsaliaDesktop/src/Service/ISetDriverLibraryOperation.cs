/*
 * Declares a two-step operation with parameterless Start and Finish.
 */
namespace Ralsalia.Desktop.Service
{
    public interface ISetDriverLibraryOperation
    {
        void Start();
        void Finish();
    }
}
