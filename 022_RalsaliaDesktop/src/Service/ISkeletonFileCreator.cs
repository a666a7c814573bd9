using Ralsalia.Common.FileSystem;

namespace Ralsalia.Desktop.Service
{
    public interface ISkeletonFileCreator : IFileCreator, IPathTranslator
    {
    }
}
