using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// What an image change means for one CVD: the base image it has and the one it is to get,
    /// its layers after the change, and the layers the change really adds and removes.
    /// PassiveBaseLayer is set when the base image does not change.
    /// </summary>
    public interface ICvdAssignmentData
    {
        Pvd Cvd { get; }

        BaseImage ActualBaseImage { get; }

        BaseImage DesiredBaseImage { get; }

        IList<BaseImage> DesiredLayers { get; }

        IEnumerable<BaseImage> EffectiveAddedLayers { get; }

        IEnumerable<BaseImage> EffectiveRemovedLayers { get; }

        bool PassiveBaseLayer { get; }
    }
}
