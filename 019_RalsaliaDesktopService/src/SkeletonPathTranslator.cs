/*
 * Names the staging-area folder for an image and converts paths between a volume's own layout and
 * their copies under that volume's "Ralsalia Volume Information" folder. Create picks the area
 * name from the image type or from its pending position, then builds a translator for
 * "StagingArea\<name>\". TranslatePath lets the staging path mangler rewrite the sub path first
 * and otherwise keeps the path without its volume. ReverseTranslatePath tries the mangler's
 * reverse first, then strips the area prefix, and returns paths outside the area unchanged.
 */
using System;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Maps real paths to paths under "&lt;volume&gt;:\Ralsalia Volume Information\&lt;area&gt;"
    /// and back.
    /// </summary>
    public class SkeletonPathTranslator: IPathTranslator
    {
        public static IPathTranslator Create(ImageInfo imageInfo)
        {
            string stagingAreaName = T.Self.GetImageAreaName(imageInfo);
            string stagingAreaFolder = PathUtils.FullPath("StagingArea", stagingAreaName) + "\\";
           return T.Self.CreateSkeletonPathTranslator(stagingAreaFolder);
        }

        /// <summary>
        /// Machine images share "CVD" and driver images share "DriverLibrary"; every other image is
        /// named by where it sits in the server's pending set.
        /// </summary>
        public static string GetImageAreaName(ImageInfo imageInfo)
        {
            if(imageInfo.ImageType == ImageType.Machine)
            {
                return "CVD";
            }
            if(imageInfo.ImageType == ImageType.Drivers)
            {
                return "DriverLibrary";
            }

            return ImageStagingAreaName(imageInfo.ImageIdentifier);
        }

        /// <summary>
        /// The pending base image is checked before the layers. An image found at PendingLayers[2]
        /// gives "Layer_2", and an image in neither place falls back to its Guid, ID and Version.
        /// </summary>
        private static string ImageStagingAreaName(ImageIdentifier imageId)
        {
            PvdInfo pvdInfo = T.Self.GetContainer().ServerCvd;
            if (pvdInfo.PendingBaseImageIdentifier == imageId)
            {
                return "BI";
            }

            if (pvdInfo.PendingLayers != null)
            {
                for (int i = 0; i < pvdInfo.PendingLayers.Length; i++)
                {
                    if (pvdInfo.PendingLayers[i] == imageId)
                    {
                        return string.Format("Layer_{0}", i);
                    }
                }
            }

            return DefaultImageStagingAreaName(imageId);
        }

        private static string DefaultImageStagingAreaName(ImageIdentifier imageId)
        {
            return string.Format("Image_{0}_{1}_{2}",
                    imageId.Guid, imageId.ID, imageId.Version);
        }

        private readonly char[] slash = new char[] { '\\' };

        public SkeletonPathTranslator(string areaName)
        {
            this.areaName = areaName;
            pathMangler = T.Self.CreateStagingPathMangler();
        }

        private string areaName;
        private IStagingPathMangler pathMangler;

        public string TranslatePath(string path)
        {
            // For example, with area "StagingArea\BI\", "C:\a\b.txt" becomes "C:\Ralsalia Volume
            // Information\StagingArea\BI\a\b.txt" when the mangler returns null.
            string translated = string.Format("{0}:\\{1}\\{2}{3}",
                PathUtils.PathVolumeLetter(path),
                "Ralsalia Volume Information",
                areaName,
                SubPathInArea(path));

            // Trimming keeps the area root free of a trailing backslash, so "C:" maps to
            // "C:\Ralsalia Volume Information\StagingArea\BI" when the mangler returns null.
            // ReverseTranslatePath uses that form as the prefix it strips.
            return RemoveTrailingSlash(translated);
        }

        public string ReverseTranslatePath(string translatedPath)
        {
            char volume = PathUtils.PathVolumeLetter(translatedPath);
            // Translating the bare volume gives the area root for that volume.
            string areaPathWithVolume = TranslatePath(string.Format("{0}:", volume));
            string unmangledTranslatedPath = UnmanglePath(translatedPath, areaPathWithVolume);
            if (unmangledTranslatedPath != null)
            {
                return unmangledTranslatedPath;
            }

            if (!translatedPath.StartsWith(areaPathWithVolume, StringComparison.OrdinalIgnoreCase))
            {
                return translatedPath;
            }

            // With root "C:\Ralsalia Volume Information\StagingArea\BI", the path "C:\Ralsalia
            // Volume Information\StagingArea\BI\a\b.txt" leaves "\a\b.txt" and becomes
            // "C:\a\b.txt".
            string path = string.Format("{0}:{1}", volume, translatedPath.Substring(areaPathWithVolume.Length));
            return RemoveTrailingSlash(path);
        }

        /// <summary>
        /// Returns the input unchanged when it is not under the folder holding the area (the
        /// DirName of the area root), and the caller then returns it as is. Otherwise it returns
        /// whatever the mangler gives for the part after that folder; a null result sends the
        /// caller on to plain prefix stripping.
        /// </summary>
        private string UnmanglePath(string translatedPath, string areaPathWithVolume)
        {
            string areaVolumeInformationPath = PathUtils.DirName(areaPathWithVolume) + "\\";
            if (!translatedPath.StartsWith(areaVolumeInformationPath, StringComparison.OrdinalIgnoreCase))
            {
                return translatedPath;
            }

            string subPathInArea = translatedPath.Substring(areaVolumeInformationPath.Length);
            return pathMangler.UnmanglePath(subPathInArea);
        }

        private string SubPathInArea(string path)
        {
            var mangled = pathMangler.ManglePath(path);
            return mangled ?? PathUtils.UnvolumizedPath(path);
        }

        private string RemoveTrailingSlash(string path)
        {
            return path.TrimEnd(slash);
        }
    }
}
