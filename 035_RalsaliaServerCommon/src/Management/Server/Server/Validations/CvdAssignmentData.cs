using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// What a CVD has now, what it is already set to get, and what it gets once an assignment of a
    /// new base layer and of added and removed app layers is applied. While nothing is pending the
    /// actual layers are the current target; otherwise the pending ones are.
    /// </summary>
    public class CvdAssignmentData : ICvdAssignmentData
    {
        private readonly IList<BaseImage> currentLayers;

        public CvdAssignmentData(Pvd cvd, IList<BaseImage> actualLayers, IList<BaseImage> pendingLayers, BaseImage newBaseImage,
                                 IList<BaseImage> addedLayers, IList<BaseImage> removedLayers)
        {
            Cvd = cvd;
            actualLayers = actualLayers ?? new List<BaseImage>();
            pendingLayers = pendingLayers ?? new List<BaseImage>();
            addedLayers = addedLayers ?? new List<BaseImage>();
            removedLayers = removedLayers ?? new List<BaseImage>();

            var hasPending = cvd.PendingBaseImage != null || pendingLayers.Any();
            currentLayers = hasPending ? pendingLayers : actualLayers;

            PassiveBaseLayer = newBaseImage == null;
            DesiredBaseImage = newBaseImage ?? CurrentPendingBaseImage ?? ActualBaseImage;
            DesiredLayers = currentLayers.Union(addedLayers).Except(removedLayers).ToList();
            EffectiveAddedLayers = DesiredLayers.Except(currentLayers).ToList();
            EffectiveRemovedLayers = currentLayers.Intersect(removedLayers).ToList();
        }

        public Pvd Cvd { get; private set; }

        public BaseImage ActualBaseImage
        {
            get { return Cvd.ActualBaseImage; }
        }

        public BaseImage CurrentPendingBaseImage
        {
            get { return Cvd.PendingBaseImage; }
        }

        /// <summary>
        /// True when no new base layer is assigned, so the CVD keeps the one it is set to.
        /// </summary>
        public bool PassiveBaseLayer { get; private set; }

        public BaseImage DesiredBaseImage { get; private set; }

        public IList<BaseImage> DesiredLayers { get; private set; }

        /// <summary>
        /// Desired app layers the CVD is not yet set to get.
        /// </summary>
        public IList<BaseImage> EffectiveAddedLayers { get; private set; }

        /// <summary>
        /// Removed app layers the CVD is set to get now.
        /// </summary>
        public IList<BaseImage> EffectiveRemovedLayers { get; private set; }

        IEnumerable<BaseImage> ICvdAssignmentData.EffectiveAddedLayers
        {
            get { return EffectiveAddedLayers; }
        }

        IEnumerable<BaseImage> ICvdAssignmentData.EffectiveRemovedLayers
        {
            get { return EffectiveRemovedLayers; }
        }
    }
}
