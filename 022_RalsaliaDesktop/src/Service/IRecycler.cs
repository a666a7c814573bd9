/*
 * Declares two parameterless void controls, Go and Cancel.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IRecycler
    {
        void Go();
        void Cancel();
    }
}
