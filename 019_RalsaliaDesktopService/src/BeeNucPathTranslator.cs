using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Maps paths into the image cache folder for an invalid image identifier, which is where
    /// BeeNuc stages hives, and back again.
    /// </summary>
    public class BeeNucPathTranslator : IPathTranslator
    {
        private IPathLore pathLore = T.Self.GetPathLore();

        public string TranslatePath(string path)
        {
            // The volume part is removed so the rest of the path can be appended under the cache
            // folder.
            var unvolumizedPath = PathUtils.UnvolumizedPath(path);
            return PathUtils.FullPath(
                pathLore.ImageCachePath(PvdInfo.InvalidImageIdentifier),
                unvolumizedPath
            );
        }

        public string ReverseTranslatePath(string translatedPath)
        {
            var imageCachePath = pathLore.ImageCachePath(PvdInfo.InvalidImageIdentifier);
            // Removes as many leading characters as the cache path has, so translatedPath must
            // begin with that cache path.
            return PathUtils.Normalize(translatedPath.Substring(imageCachePath.Length));
        }
    }
}
