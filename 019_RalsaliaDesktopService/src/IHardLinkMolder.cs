/*
 * Declares two hard-link operations: one builds a HardLinkVolumeMap from a base image's
 * ingredients, with a flag for treating the base layer as machine, and the other takes a desired
 * map and a log prefix.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public interface IHardLinkMolder
    {
        HardLinkVolumeMap CalculateTotalImageHardLinkMap(IBaseImageIngredients imageIngredients, bool treatBaseLayerAsMachine);

        void CalculateHardLinkDelta(HardLinkVolumeMap desiredHardLinkMap, String logPrefix);
    }
}
