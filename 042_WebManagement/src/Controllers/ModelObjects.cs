/*
 * Defines the plain request and parameter classes that model binding fills from client JSON before
 * LayerController passes their fields to the proxy. Some override ToString so the controller's
 * trace and debug lines can log a request in one string. Several share identifier shapes:
 * ImageIdentifier for layers, long values the controller wraps in ContainerId or PvdId, and a
 * nullable PolicyIdentifier.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common;

namespace Web.Management.Controllers
{
    public class ImageIdentifiersRequest
    {
        public IList<ImageIdentifier> BiIdentifiers { get; set; }
    }

    public class ProgramFileBiDiffRequest : ImageIdentifiersRequest
    {
        public ImageIdentifier DestinationBiIdentifier { get; set; }
        public ImageIdentifier SourceBiIdentifier { get; set; }
    }

    public class ItemIdRequest
    {
        public long ItemId { get; set; }
    }

    public class CaptureLayerRequest
    {
        public long ContainerId { get; set; }
        public PolicyIdentifier PolicyId { get; set; }
        /// <summary>
        /// When null, StartAppLayerCapture sends -1 to the proxy in its place.
        /// </summary>
        public int? VolumeId { get; set; }
    }

    public class ImageIdentifierRequest
    {
        public ImageIdentifier BiIdentifier { get; set; }

        /// <summary>
        /// Logging this request with a null BiIdentifier throws NullReferenceException here.
        /// </summary>
        public override string ToString()
        {
            return BiIdentifier.ToString();
        }
    }

    public class UpdateLayerLicenseKeysRequest : ImageIdentifierRequest
    {
        public ImageIdentifier BiIdentifier { get; set; }
        public IList<LicenseKey> ChangedKeys { get; set; }
    }

    public class DeviceIdRequest
    {
        public long DeviceId { get; set; }
    }

    public class CaptureLayerCommitRequest
    {
        public PvdId CvdId { get; set; }
        /// <summary>
        /// Nullable, and passed through to CaptureLayer as is.
        /// </summary>
        public int? BiId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ImageVersion ImageVersionObj { get; set; }
        public IList<LicenseKey> LicenseKeys { get; set; }

        public override string ToString()
        {
            return string.Format("CvdId: {0}; BiId: {1}; Name: {2}; Description: {3}; ImageVersion: {4}; LicenseKeys: {5};", CvdId, BiId, Name, Description, ImageVersionObj, LicenseKeys);
        }
    }

    public class UpdateLayerRequest
    {
        public ImageIdentifier ImageIdentifier { get; set; }
        public String Name { get; set; }
        public String Description { get; set; }

        public override string ToString()
        {
            return string.Format("[ImageIdentifier={0}, Name={1}, Description={2}]", ImageIdentifier, Name, Description);
        }
    }

    /// <summary>
    /// Used by ValidateCreateReferenceCvdFromBi and RetrieveLicenseKeysFromCharacteristicsIfExist.
    /// ContainerId is wrapped in ContainerId by the controller.
    /// </summary>
    public class DeviceAndBiVersionRequest
    {
        public long ContainerId { get; set; }
        public ImageIdentifier PreviousBiVersion { get; set; }

        public override string ToString()
        {
            return string.Format("[ContainerId={0}, PreviousBiVersion={1}]", ContainerId, PreviousBiVersion);
        }
    }

    public class CreateReferenceCvdFromBiRequest
    {
        public ImageIdentifier BaseImageIdentifier { get; set; }
        public long ContainerId { get; set; }
        /// <summary>
        /// May be null. SubmitCreateReferenceCvdFromBiWizard then uses the constant reference
        /// policy identifier instead.
        /// </summary>
        public PolicyIdentifier policyIdentifier { get; set; }
    }
}
