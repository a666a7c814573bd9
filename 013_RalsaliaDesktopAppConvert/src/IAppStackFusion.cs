using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.AppConvert
{
    /// <summary>
    /// Lists the global assembly cache assemblies the layer holds.
    /// </summary>
    public interface IAppStackFusion
    {
        IEnumerable<FusionAssemblyInfo> GenerateLayerFusion();
    }
}
