/*
 * Chooses, for each path, the image whose staging area holds its content, then translates the path
 * with that image's skeleton translator. The constructor loads one converted prefetch manifest and
 * one translator per prefetch image from the manifest catalog, notes the change-set base image,
 * then sets up the fallback. TranslatePath checks that base image first and then the other images
 * in dictionary order. It uses the first image whose manifest node has more than metadata;
 * otherwise it falls back to a VSS file system or to the first prefetch image's area.
 */
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    /**
     * The skeleton has to deal with content from multiple staging areas.
     * Every staging area has a different manifest that can contain the same file.
     * We go over the manifests and decide where to look for content based on the manifest.
     * 
     * If the path we got isn't situated in a manifest we need to use a specific default area.
     * When dealing with a new server that doesn't have any prefetched data we need to fallback to VSSs.
     */
    public class StagingAreaDemux: IPathTranslator
    {
        private bool vssFallback;
        private ImageInfo defaultPrefetchImage;
        private IPathTranslator vssFileSystem;
        private ImageInfo biImageInfo;

        public StagingAreaDemux() : this(false)
        {
        }

        private Dictionary<ImageInfo, IManifest> prefetchManifests = new Dictionary<ImageInfo, IManifest>();
        private Dictionary<ImageInfo, IPathTranslator> pathTranslators = new Dictionary<ImageInfo, IPathTranslator>();

        public StagingAreaDemux(bool vssFallback)
        {
            IManifestCatalog catalog = T.Self.GetManifestCatalog();
            CollectPrefetchManifests(catalog);
            SetupFallback(vssFallback, catalog);
        }

        /// <summary>
        /// When vssFallback is false, the catalog must list at least one prefetch image, because
        /// the first one becomes the default area.
        /// </summary>
        private void SetupFallback(bool vssFallback, IManifestCatalog catalog)
        {
            this.vssFallback = vssFallback;
            if (vssFallback)
            {
                vssFileSystem = T.Self.CreateVssFileSystem();
            }
            else
            {
                defaultPrefetchImage = catalog.PrefetchImages[0];
            }
        }

        private void CollectPrefetchManifests(IManifestCatalog catalog)
        {
            foreach(ImageInfo imageInfo in catalog.PrefetchImages)
            {
                if(IsChangesetBi(catalog, imageInfo))
                {
                    biImageInfo = imageInfo;
                }
                CollectPrefetchManifest(catalog, imageInfo);
            }
        }

        /// <summary>
        /// An image is the change-set base image when its identifier equals that of
        /// ImageIngredients.ChangeSetImage. If the ingredients or the change-set image are missing,
        /// no image qualifies; if several images match, the last one in catalog order is kept.
        /// </summary>
        private bool IsChangesetBi(IManifestCatalog catalog, ImageInfo image)
        {
            if(catalog.ImageIngredients == null || catalog.ImageIngredients.ChangeSetImage == null)
            {
                return false;
            }

            return image.ImageIdentifier == catalog.ImageIngredients.ChangeSetImage.Identifier;
        }

        private void CollectPrefetchManifest(IManifestCatalog catalog, ImageInfo info)
        {
            IPathTranslator pathTranslator = T.Self.CreateSkeletonPathTranslator(info);
            prefetchManifests[info] = T.Self.ConvertManifest(catalog.GetPrefetchManifest(info));
            pathTranslators[info] = pathTranslator;
        }

        public string TranslatePath(string path)
        {
            // The change-set base image is tried first, so its content wins when the same path has
            // content in several manifests.
            if(InBiWithContent(path))
            {
                return TranslatePath(biImageInfo, path);
            }

            foreach (ImageInfo imageInfo in prefetchManifests.Keys)
            {
                if (PathInManifestWithContent(imageInfo, path))
                {
                    return TranslatePath(imageInfo, path);
                }
            }

            return Fallback(path);
        }

        private bool InBiWithContent(string path)
        {
            if(biImageInfo == null)
            {
                return false;
            }

            return PathInManifestWithContent(biImageInfo, path);
        }

        private string Fallback(string path)
        {
            if(vssFallback)
            {
                return vssFileSystem.TranslatePath(path);
            }
            return TranslatePath(defaultPrefetchImage, path);
        }

        private string TranslatePath(ImageInfo imageInfo, string path)
        {
            // Every image reaching this point has a translator, since translators and manifests
            // are filled together for each image, and defaultPrefetchImage is one of those images.
            IPathTranslator pathTranslator = pathTranslators[imageInfo];
            return pathTranslator.TranslatePath(path);
        }

        /// <summary>
        /// A node marked ManifestContent.Meta carries only metadata, so a path present only in that
        /// form does not select this image.
        /// </summary>
        private bool PathInManifestWithContent(ImageInfo imageInfo, string path)
        {
            IManifest manifest = prefetchManifests[imageInfo];
            ManifestNode node = manifest.GetNode(path);
            if (node == null)
            {
                return false;
            }
            return node.Content != ManifestContent.Meta;
        }

        public string ReverseTranslatePath(string translatedPath)
        {
            throw new System.NotImplementedException();
        }
    }
}
