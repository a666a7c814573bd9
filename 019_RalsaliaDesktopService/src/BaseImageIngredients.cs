/*
 * Assembles three sets of image ingredients, each a base image plus layers: previous, new (from
 * the server's pending identifiers) and change set. Instances come only from the two factories.
 * The migration factory treats everything pending as changed against an empty previous state. The
 * download factory fills previous, then new, then the change set; that order matters because the
 * change set is picked from NewImage and NewLayers.
 */
using System.Collections.Generic;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class BaseImageIngredients : IBaseImageIngredients
    {
        public static IBaseImageIngredients GetBaseImageIngredientsForMigration()
        {
            var result = new BaseImageIngredients();
            result.InitNew();
            // The change set shares the very objects of the new set, so every pending image and
            // layer counts as changed.
            result.ChangeSetImage = result.NewImage;
            result.ChangeSetLayers = result.NewLayers;
            result.PreviousImage = EmptyImageIngredients();
            result.PreviousLayers = new IImageIngredients[0];
            return result;
        }

        public static IBaseImageIngredients GetBaseImageIngredientsForDownloadImage(IImageIngredients cvdIngredients)
        {
            var result = new BaseImageIngredients();
            result.InitPrevious(cvdIngredients);
            result.InitNew();
            result.InitChangeSet();
            return result;
        }

        /// <summary>
        /// Both fields are filled from the current container when the object is constructed, before
        /// any Init method runs.
        /// </summary>
        private IContainer container = T.Self.GetContainer();
        private IGofer gofer = T.Self.GetContainer().Gofer;

        private BaseImageIngredients()
        {
        }

        private void InitChangeSet()
        {
            GetBiChangeSet();
            GetLayerChangeSet();
        }

        /// <summary>
        /// Starts with an empty array, which stays in place if the container reports no layer
        /// change set. Otherwise it keeps the new layers whose identifiers are listed, in NewLayers
        /// order. Example: pending layers A, B, C with change set {C, A} gives [A, C].
        /// </summary>
        private void GetLayerChangeSet()
        {
            ChangeSetLayers = new IImageIngredients[0];
            ImageIdentifier[] layersIdentifiers = T.Self.GetLayersChangeSet(container);
            if (layersIdentifiers == null)
            {
                return;
            }

            var newLayersVersionsHash = new HashSet<ImageIdentifier>(layersIdentifiers);
            var newLayers = new IImageIngredients[layersIdentifiers.Length];
            int i = 0;
            foreach(IImageIngredients newIngredients in NewLayers)
            {
                if(newLayersVersionsHash.Contains(newIngredients.Identifier))
                {
                    newLayers[i++] = newIngredients;
                }
            }
            ChangeSetLayers = newLayers;
        }

        private void GetBiChangeSet()
        {
            ChangeSetImage = null;
            // ChangeSetImage stays null when the base image is not part of the change set.
            if (T.Self.IsBiInChangeSet(container))
            {
                ChangeSetImage = NewImage;
            }
        }

        private void InitNew()
        {
            // For app-only downloads, the new base image is a no-base-image placeholder instead of
            // the pending base image.
            if (container.ShouldDownloadAppOnly())
            {
                NewImage = T.Self.CreateNoBiImageIngredients();
            }
            else
            {
                NewImage = GetNewIngredients(container.ServerCvd.PendingBaseImageIdentifier);
            }
            InitNewLayers();
        }

        private void InitNewLayers()
        {
            var ingredients = new List<IImageIngredients>();
            // No pending layers gives an empty array, not null.
            if (container.ServerCvd.PendingLayers != null)
            {
                foreach (ImageIdentifier imageIdentifier in container.ServerCvd.PendingLayers)
                {
                    ingredients.Add(GetNewIngredients(imageIdentifier));
                }
            }
            NewLayers = ingredients.ToArray();
        }

        /// <summary>
        /// New ingredients include a hard link map built from the image's hard link store and
        /// manifest. GetPreviousIngredients passes null in that position.
        /// </summary>
        private IImageIngredients GetNewIngredients(ImageIdentifier imageVersion)
        {
            IStreamingManifest manifest = gofer.GetBiManifest(imageVersion);
            return new ImageIngredients(
                imageVersion,
                manifest,
                T.Self.CreateMacroExpanderLogic(gofer.GetMacroDictionary(imageVersion)),
                T.Self.HardLinkStoreToMap(gofer.GetHardLinkStore(imageVersion), manifest),
                gofer.GetMachineInventory(imageVersion), null);
        }

        private void InitPrevious(IImageIngredients cvdIngredients)
        {
            // When machine cleanup is needed, the previous image is rebuilt from the CVD's own
            // manifest, expander and inventory, with no identifier or hard link map, and previous
            // layers are left empty.
            if (ContainerLore.MachineCleanupNeeded(container))
            {
                PreviousImage = new ImageIngredients(
                    null, cvdIngredients.Manifest, cvdIngredients.MacroExpander, null, cvdIngredients.Inventory, null);
                PreviousLayers = new IImageIngredients[0];
                return;
            }

            InitPreviousBaseImage();
            InitPreviousLayers();
        }

        private void InitPreviousBaseImage()
        {
            // With an old base image, its actual identifier is used. With only old layers, a
            // no-base-image placeholder stands in. With neither, empty ingredients are used.
            if (ContainerLore.HasOldBi(container))
            {
                PreviousImage = GetPreviousIngredients(container.ServerCvd.ActualBaseImageIdentifier);
            }
            else if (ContainerLore.HasOldLayers(container))
            {
                PreviousImage = T.Self.CreateNoBiImageIngredients();
            }
            else
            {
                PreviousImage = EmptyImageIngredients();
            }
        }

        private static IImageIngredients EmptyImageIngredients()
        {
            return new ImageIngredients();
        }

        private IImageIngredients GetPreviousIngredients(ImageIdentifier imageVersion)
        {
            return new ImageIngredients(
                imageVersion,
                gofer.GetBiManifest(imageVersion),
                T.Self.CreateMacroExpanderLogic(gofer.GetMacroDictionary(imageVersion)),
                null,
                gofer.GetMachineInventory(imageVersion), null);
        }

        private void InitPreviousLayers()
        {
            // ActualLayers is only read when the container reports old layers.
            if (!ContainerLore.HasOldLayers(container))
            {
                PreviousLayers = new IImageIngredients[0];
                return;
            }

            var ingredients = new List<IImageIngredients>();
            foreach (ImageIdentifier imageIdentifier in container.ServerCvd.ActualLayers)
            {
                ingredients.Add(GetPreviousIngredients(imageIdentifier));
            }
            PreviousLayers = ingredients.ToArray();
        }

        public IImageIngredients PreviousImage { get; private set; }
        public IImageIngredients[] PreviousLayers { get; private set; }
        public IImageIngredients NewImage { get; private set; }
        public IImageIngredients[] NewLayers { get; private set; }
        public IImageIngredients ChangeSetImage { get; private set; }
        public IImageIngredients[] ChangeSetLayers { get; private set; }
    }
}
