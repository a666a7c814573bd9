/*
 * View contract for capturing a layer. Init supplies the candidate base images, the target PvdId
 * and the layer type. The presenter then reads and writes the layer's name, version and
 * description through properties.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface ICaptureLayerControl
    {
        void Init(ICollection<BaseImageInfo> bis, PvdId pvd, LayerType layerType);

        PvdId PvdId { get; set; }

        /// <summary>
        /// BIID is nullable, so it can report that it holds no base image id.
        /// </summary>
        int? BIID { get; }

        string LayerVersion { get; set; }

        ImageIdentifier PreviousLayerVersion { get; }

        string LayerName { get; set; }

        string LayerDescription { get; set; }

        LayerType LayerType { get; }

        bool OkButtonEnabled();

        bool NewLayer { get; }

        string ErrorMessage { set; }

        event Action ValidateOkButton;

        event Action<object> OnCommit;

        event Action<string> OnLayerNameChanged;

        event Action OnLayerSelectionChanged;
    }
}
