/*
 * Declares one method, MoldHint, which takes a single hint as a string.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IHintHandler
    {
        void MoldHint(string hint);
    }
}
