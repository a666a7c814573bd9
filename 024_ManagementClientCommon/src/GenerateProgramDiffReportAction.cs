/*
 * Callback that builds a report as bytes from a base layer plus lists of added and removed app
 * layers.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon
{
    public delegate byte[] GenerateProgramDiffReportAction(ImageIdentifier baseLayer, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers);
}
