/*
 * Computes how a CVD manifest would change when its base image and layer are replaced, and returns
 * only that difference. Each manifest and its macro expander are wrapped in ImageIngredients with
 * the invalid image identifier. An ImageMolder then takes the current CVD, the old base image and
 * the old layers, and molds them against the new base image and the new layers. The molded CVD
 * manifest is diffed against the original CVD manifest.
 */
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports {
    internal class SmallManifestMolder : ISmallManifestMolder {
        public IManifest CalculateDeltaManifest(IManifest cvdManifest, IMacroExpander cvdMacros, 
            IManifest newBiManifest, IMacroExpander newBiMacros, 
            IManifest newLayerManifest, IMacroExpander newLayerMacros, 
            IManifest oldBiManifest, IMacroExpander oldBiMacros, 
            IManifest oldLayerManifest, IMacroExpander oldLayerMacros, 
            DesktopPolicy policy) {
            
            T.SetWorld(new Real());

            var beforeArray = GetLayers(oldLayerManifest, oldLayerMacros);
            var afterArray = GetLayers(newLayerManifest, newLayerMacros);

            var emptyImageId = ImageIdentifier.InvalidImageIdentifier;
            // This one new-base-image ingredients object is passed in two argument positions of
            // the molder.
            var ingredients = new ImageIngredients(emptyImageId, (IStreamingManifest)newBiManifest, newBiMacros);
            var imageMolder = new ImageMolder(new ImageIngredients(emptyImageId, (IStreamingManifest)cvdManifest, cvdMacros), 
                new ImageIngredients(emptyImageId, (IStreamingManifest)oldBiManifest, oldBiMacros), 
                beforeArray, 
                ingredients,
                afterArray, 
                ingredients, 
                new IImageIngredients[0], 
                policy);
            // This must run before NewCvdManifest is read.
            imageMolder.Mold();

            return ManifestOperations.DeltaManifest(imageMolder.NewCvdManifest, (IStreamingManifest)cvdManifest);
        }

        private static IImageIngredients[] GetLayers(IStreamingManifest manifest, IMacroExpander macroExpander) {
            // A null layer manifest gives an empty layer array, so molding goes ahead without a
            // layer on that side.
            if (null == manifest) return new IImageIngredients[0];
            var emptyImageId = ImageIdentifier.InvalidImageIdentifier;
            return new ImageIngredients[] {new ImageIngredients(emptyImageId, manifest, macroExpander)};
        }
    }
}
