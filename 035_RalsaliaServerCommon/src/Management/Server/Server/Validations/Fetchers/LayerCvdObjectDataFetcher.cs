/*
 * Loads one stored object of type T for every base image and app layer that the validation entries
 * refer to, then attaches those objects to each entry's actual and desired slots under T's type.
 * InternalFetch runs in two passes. The first pass fetches each distinct layer once through the
 * file-system storage wrapper and caches both the object and its fetch status. The second pass
 * reads only from those caches and turns a failed or missing fetch into cleared flags on the entry
 * that asked for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
	public class LayerCvdObjectDataFetcher<T> : CvdObjectDataFetcher where T : class, new()
	{
		protected string cvdObjectFileName;
		protected FetchingResult flagToClear;
		protected ExistenceResult existenceFlag;

		private readonly Type cvdObjectType = typeof(T);
		/// <summary>
		/// Caches are filled by the first loop of InternalFetch and indexed without a fallback by
		/// GetLayerCvdObject, so every identifier looked up later must be gathered first.
		/// </summary>
		private readonly IDictionary<ImageIdentifier, T> cvdObjects = new Dictionary<ImageIdentifier, T>();
		private readonly IDictionary<ImageIdentifier, CvdObjectFetchStatus> statuses = new Dictionary<ImageIdentifier, CvdObjectFetchStatus>();

		public LayerCvdObjectDataFetcher(string cvdObjectFileName, FetchingResult flagToClear, ExistenceResult existenceFlag)
		{
			this.cvdObjectFileName = cvdObjectFileName;
			this.flagToClear = flagToClear;
			this.existenceFlag = existenceFlag;
		}

		protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
		{
			// Identifiers from all four sources across all entries are merged so that a layer
			// shared by many entries is fetched only once. This set must cover every identifier
			// that the second loop looks up.
			IList<ImageIdentifier> layers = extractedData.Info.Where(x => x.AssignmentData != null && x.AssignmentData.DesiredBaseImage != null).Select(x => x.AssignmentData.DesiredBaseImage.GetImageIdentifier())
				.Union(extractedData.Info.Where(x => x.Cvd != null && x.Cvd.ActualBaseImage != null).Select(x => x.Cvd.ActualBaseImage.GetImageIdentifier()))
				.Union(extractedData.Info.Where(x => x.ActualLayers != null).SelectMany(x => x.ActualLayers).Select(x => x.GetImageIdentifier()))
				.Union(extractedData.Info.Where(x => x.AssignmentData != null && x.AssignmentData.DesiredLayers != null).SelectMany(x => x.AssignmentData.DesiredLayers).Select(x => x.GetImageIdentifier())).Distinct().ToList();

			foreach (var layer in layers)
			{
				CvdObjectFetchStatus status;
				cvdObjects[layer] = FetchLayerCvdObject(layer, out status);
				statuses[layer] = status;

				logger.VerboseFormat("Fetched CVD object {0} of {1}, status {2}", typeof(T), layer, status);
			}

			foreach (var info in extractedData.Info)
			{
				if (info.Cvd != null && info.Cvd.ActualBaseImage != null)
				{
					info.CvdActualBaseLayerCvdObject[cvdObjectType] = GetLayerCvdObject(info, info.Cvd.ActualBaseImage.GetImageIdentifier());
				}

				// The lists are replaced with empty ones for every entry, so this type's slot
				// always exists even when the entry has no layers.
				info.ActualAppLayersCvdObjects[cvdObjectType] = new List<object>();
				if (info.ActualLayers != null)
				{
					foreach (var layer in info.ActualLayers)
					{
						info.ActualAppLayersCvdObjects[cvdObjectType].Add(GetLayerCvdObject(info, layer.GetImageIdentifier()));
					}
				}

				info.DesiredAppLayersCvdObjects[cvdObjectType] = new List<object>();
				if (info.AssignmentData != null)
				{
					if (info.AssignmentData.DesiredBaseImage != null)
					{
						info.DesiredBaseLayerCvdObject[cvdObjectType] = GetLayerCvdObject(info, info.AssignmentData.DesiredBaseImage.GetImageIdentifier());
					}
					if (info.AssignmentData.DesiredLayers != null)
					{
						foreach (var layer in info.AssignmentData.DesiredLayers)
						{
							info.DesiredAppLayersCvdObjects[cvdObjectType].Add(GetLayerCvdObject(info, layer.GetImageIdentifier()));
						}
					}
				}

				// Only an entry with no desired base image or layers, no actual base image and no
				// actual layers reaches the clear. For example, a device with no Cvd, no
				// AssignmentData and an empty ActualLayers list loses FlowHasBi.
				if (info.AssignmentData == null ||
					(info.AssignmentData.DesiredBaseImage == null && (info.AssignmentData.DesiredLayers == null || !info.AssignmentData.DesiredLayers.Any())))
				{
					// No new BI
					if (info.Cvd == null || info.Cvd.ActualBaseImage == null)
					{
						if (info.ActualLayers == null || !info.ActualLayers.Any())
						{
							// This is the case where the device doesn't have any layers and is not assigned to any CVD
							ClearFetchingResult(info, FetchingResult.FlowHasBi);
						}
					}
				}
			}
		}

		private T FetchLayerCvdObject(ImageIdentifier identifier, out CvdObjectFetchStatus status)
		{
			return TryFetchCvdObject(() => fileSystemStorageWrapper.GetBiCvdObject<T>(cvdObjectFileName, identifier), out status);
		}

		/// <summary>
		/// The cached object is returned whatever the status. Failure is signalled to the entry
		/// only by clearing flags.
		/// </summary>
		private T GetLayerCvdObject(ValidationDataInfo info, ImageIdentifier identifier)
		{
			var result = cvdObjects[identifier];

			if (statuses[identifier] == CvdObjectFetchStatus.ReadStorageFailure)
			{
				ClearFetchingResult(info, flagToClear);
			}

			// A missing object clears both the existence flag and the fetching flag, while a
			// storage read failure clears only the fetching flag.
			if (statuses[identifier] == CvdObjectFetchStatus.ObjectIsMissing)
			{
				ClearExistenceResult(info, existenceFlag);
				ClearFetchingResult(info, flagToClear);
			}

			return result;
		}
	}
}
