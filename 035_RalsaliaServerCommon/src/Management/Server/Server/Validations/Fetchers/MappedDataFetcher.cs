using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    /// <summary>
    /// Base of the validation fetchers. The entries of the fetched data match the requested items by
    /// position, so Fetch refuses data whose counts differ.
    /// </summary>
    public abstract class MappedDataFetcher : IDataFetcher
    {
        protected abstract void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData);

        public void Fetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            if (dataToFetch == null || dataToFetch.Info == null || extractedData == null || extractedData.Info == null ||
                dataToFetch.Info.Count != extractedData.Info.Count)
            {
                throw new UnableToFetchDataException("Internal error in fetching infrastructure");
            }

            try
            {
                InternalFetch(dataToFetch, extractedData);
            }
            catch (System.ServiceModel.FaultException)
            {
                throw;
            }
            catch (UnableToFetchDataException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UnableToFetchDataException("General error during data fetching.", ex);
            }
        }

        /// <summary>
        /// Keeps the first item for each key and drops later duplicates.
        /// </summary>
        protected static IDictionary<TIndex, TData> HashValues<TIndex, TData>(IEnumerable<TData> data, Func<TData, TIndex> getKey)
        {
            var result = new Dictionary<TIndex, TData>();
            foreach (var item in data)
            {
                var key = getKey(item);
                if (!result.ContainsKey(key))
                {
                    result.Add(key, item);
                }
            }
            return result;
        }

        /// <summary>
        /// The value for key, or the default (null) when the key is missing.
        /// </summary>
        protected static TData SafeLookUpValue<TIndex, TData>(IDictionary<TIndex, TData> map, TIndex key)
        {
            TData value;
            return map.TryGetValue(key, out value) ? value : default(TData);
        }

        /// <summary>
        /// The layers found for the identifiers, in identifier order; identifiers with no layer are
        /// left out, and null identifiers give an empty list.
        /// </summary>
        protected IList<BaseImage> BuildBaseImageList(IEnumerable<ImageIdentifier> identifiers, IDictionary<ImageIdentifier, BaseImage> layers)
        {
            if (identifiers == null)
            {
                return new List<BaseImage>();
            }
            return identifiers.Select(x => SafeLookUpValue(layers, x)).Where(x => x != null).ToList();
        }

        protected static void ClearFetchingResult(ValidationDataInfo info, FetchingResult flag)
        {
            info.FetchingResult &= ~flag;
        }

        protected static void ClearExistenceResult(ValidationDataInfo info, ExistenceResult flag)
        {
            info.ExistenceResult &= ~flag;
        }

        /// <summary>
        /// An inventory without a program list gets an empty one, so validators can read it.
        /// </summary>
        protected static void SafeSetEmptyAddRemovePrograms(MachineInventory machineInventory)
        {
            if (machineInventory != null && machineInventory.AddRemovePrograms == null)
            {
                machineInventory.AddRemovePrograms = new AddRemoveProgram[0];
            }
        }
    }
}
