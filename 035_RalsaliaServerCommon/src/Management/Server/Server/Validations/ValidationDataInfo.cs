using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// The data fetched for one validated item. Every fetching and existence flag starts set, and a
    /// fetcher clears the ones whose data it could not read.
    /// </summary>
    public class ValidationDataInfo
    {
        private const FetchingResult AllFetched = FetchingResult.CvdFetched | FetchingResult.DeviceFetched | FetchingResult.LayersFetched |
                                                  FetchingResult.CvdMachineInventoryFetched | FetchingResult.DeviceMachineInventoryFetched |
                                                  FetchingResult.LayersMachineInventoryFetched | FetchingResult.CertificateBundleFetched |
                                                  FetchingResult.FlowHasBi | FetchingResult.LayerDriverBundleFetched | FetchingResult.CvdDriverBundleFetched;

        private const ExistenceResult AllExist = ExistenceResult.CvdMachineInventoryExists | ExistenceResult.LayersMachineInventoryExists |
                                                 ExistenceResult.CertificateBundleExists | ExistenceResult.LayerDriverBundleExists |
                                                 ExistenceResult.CvdDriverBundleExists;

        public ValidationDataInfo()
        {
            FetchingResult = AllFetched;
            ExistenceResult = AllExist;
            InvalidAppLayers = new List<int>();
            CvdActualBaseLayerCvdObject = new Dictionary<Type, object>();
            DesiredBaseLayerCvdObject = new Dictionary<Type, object>();
            ActualAppLayersCvdObjects = new Dictionary<Type, IList<object>>();
            DesiredAppLayersCvdObjects = new Dictionary<Type, IList<object>>();
        }

        public FetchingResult FetchingResult { get; set; }

        public ExistenceResult ExistenceResult { get; set; }

        public Pvd Cvd { get; set; }

        public Container Device { get; set; }

        /// <summary>
        /// The requested base layer; null when none was requested or it was not found.
        /// </summary>
        public BaseImage BaseLayer { get; set; }

        public bool InvalidBaseLayer { get; set; }

        /// <summary>
        /// IDs of requested app layers that were not found.
        /// </summary>
        public IList<int> InvalidAppLayers { get; private set; }

        public IList<BaseImage> ActualLayers { get; set; }

        public IList<BaseImage> PendingLayers { get; set; }

        public CvdAssignmentData AssignmentData { get; set; }

        public MachineInventory CvdMachineInventory { get; set; }

        public MachineInventory DeviceMachineInventory { get; set; }

        public DriverBundle CvdDriverBundle { get; set; }

        public CertificateBundle CertificateBundle { get; set; }

        /// <summary>
        /// The driver profiles that apply to the item's device.
        /// </summary>
        public IList<Profile> Profiles { get; set; }

        public DomainInfo DomainInfo { get; set; }

        public CustomValidationFlags CustomValidationFlags { get; set; }

        public bool DownloadOnlyAssignment { get; set; }

        /// <summary>
        /// Objects read from the layers' stores, keyed by their type.
        /// </summary>
        public IDictionary<Type, object> CvdActualBaseLayerCvdObject { get; private set; }

        public IDictionary<Type, object> DesiredBaseLayerCvdObject { get; private set; }

        public IDictionary<Type, IList<object>> ActualAppLayersCvdObjects { get; private set; }

        public IDictionary<Type, IList<object>> DesiredAppLayersCvdObjects { get; private set; }

        public MachineInventory CvdActualBaseLayerMachineInventory
        {
            get { return GetLayerObject<MachineInventory>(CvdActualBaseLayerCvdObject); }
        }

        public MachineInventory DesiredBaseLayerMachineInventory
        {
            get { return GetLayerObject<MachineInventory>(DesiredBaseLayerCvdObject); }
        }

        public IList<MachineInventory> ActualAppLayersMachineInventories
        {
            get { return GetLayersObjects<MachineInventory>(ActualAppLayersCvdObjects); }
        }

        public IList<MachineInventory> DesiredAppLayersMachineInventories
        {
            get { return GetLayersObjects<MachineInventory>(DesiredAppLayersCvdObjects); }
        }

        public DriverBundle DesiredBaseLayerDriverBundle
        {
            get { return GetLayerObject<DriverBundle>(DesiredBaseLayerCvdObject); }
        }

        public IList<DriverBundle> DesiredAppLayersDriverBundles
        {
            get { return GetLayersObjects<DriverBundle>(DesiredAppLayersCvdObjects); }
        }

        private static T GetLayerObject<T>(IDictionary<Type, object> objects) where T : class
        {
            object result;
            return objects.TryGetValue(typeof(T), out result) ? result as T : null;
        }

        private static IList<T> GetLayersObjects<T>(IDictionary<Type, IList<object>> objects) where T : class
        {
            IList<object> result;
            return objects.TryGetValue(typeof(T), out result) ? result.Select(x => x as T).ToList() : new List<T>();
        }
    }
}
