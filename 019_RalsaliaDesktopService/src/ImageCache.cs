/*
 * Rebuilds the new-image cache for the image described by the manifest catalog. It first deletes
 * the whole cache directory, then for the new base image and each new layer copies every
 * base-image registry hive from its translated skeleton location into a directory named after that
 * image's identifier.
 */
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.T;
using Ralsalia.Desktop.Tee;


namespace Ralsalia.Desktop.Service
{
    public class ImageCache
    {
        public static void StoreNewImage()
        {
            // Emptied first, so hives from an earlier image never mix with the new ones.
            Self.RecursiveDirectoryDelete(Self.GetPathLore().GetPath(SpecialPath.NewImageCachePath));

            IBaseImageIngredients manifestCatalog = Self.GetManifestCatalog().ImageIngredients;

            StoreNewImage(manifestCatalog.NewImage);
            foreach (IImageIngredients layer in manifestCatalog.NewLayers)
            {
                StoreNewImage(layer);
            }
        }

        static void StoreNewImage(IImageIngredients imageIngredients)
        {
            string newImageCache = Self.GetPathLore().NewImageCachePath(imageIngredients.Identifier);

            StoreHives(imageIngredients, newImageCache);
        }
        
        static void StoreHives(IImageIngredients imageIngredients, string newImageCache)
        {
            // Layers are also translated with ImageType.BI.
            ImageInfo info = new ImageInfo(imageIngredients.Identifier, ImageType.BI);
            IPathTranslator translator = Self.CreateSkeletonPathTranslator(info);
            string[] hives = Self.CreateBeeKeeper().GetBaseImageHivePaths();

            IWin32FileSystem fileSystem = Self.GetWin32FileSystem();
            
            foreach (string hive in hives)
            {
                // The target mirrors the hive path, passed through PathUtils.UnvolumizedPath,
                // under the per-image cache directory; the parent directory is created before the
                // atomic copy.
                string newImagePath = PathUtils.FullPath(newImageCache, PathUtils.UnvolumizedPath(hive));

                string oldImagePath = translator.TranslatePath(hive);

                string newImageDir = PathUtils.DirName(newImagePath);

                fileSystem.CreateDirectory(newImageDir);
                fileSystem.AtomicCopyFile(oldImagePath, newImagePath);
            }
            
        }
    }
}
