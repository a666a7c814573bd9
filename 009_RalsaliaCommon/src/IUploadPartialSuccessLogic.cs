/*
 * Decides whether an IO error on a path still counts as an upload success.
 */
namespace Ralsalia.Common
{
    public interface IUploadPartialSuccessLogic
    {
        bool ShouldBeCountedAsSuccess(int ioErrorCode, string path);
    }
}
