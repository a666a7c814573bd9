/*
 * Declares one parameterless method that tries an I/O operation and returns nothing.
 */
namespace Ralsalia.Server.Common.Volumes.ThrowingFileSystem
{
    public interface IIoThrower
    {
        void TryExecuteIoOperation();
    }
}
