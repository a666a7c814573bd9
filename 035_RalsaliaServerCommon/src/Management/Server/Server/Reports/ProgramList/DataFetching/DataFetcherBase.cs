/*
 * Base for the program list fetchers. Fetch first checks that at least one of the CVD, container
 * or layer id lists lines up with the parts to process. It then runs the subclass's InternalFetch
 * and converts any failure, except a WCF FaultException, into UnableToFetchDataException.
 * HashValues builds a key-to-item dictionary that subclasses use to match fetched objects back to
 * requested ids by position.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public abstract class DataFetcherBase : IProgramListDataFetcher
    {
        protected abstract void InternalFetch(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data);

        /// <summary>
        /// An id list is unusable if it is null, if ObjectsToProcess is null, or if the two counts
        /// differ. Subclasses index ObjectsToProcess by the id list's positions.
        /// </summary>
        private bool CouldNotFetch<TObject>(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data,
            Func<ProgramListDataToFetch, IList<TObject>> getListProperty)
        {
            var listToGenerateFrom = getListProperty.Invoke(dataToFetch);
            return listToGenerateFrom == null || data.ObjectsToProcess == null ||
                   listToGenerateFrom.Count != data.ObjectsToProcess.Count;
        }

        private bool CouldNotFetchCvds(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data)
        {
            return CouldNotFetch(dataToFetch, data, x => x.CvdIds);
        }

        private bool CouldNotFetchContainers(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data)
        {
            return CouldNotFetch(dataToFetch, data, x => x.ContainerIds);
        }

        private bool CouldNotFetchLayers(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data)
        {
            return CouldNotFetch(dataToFetch, data, x => x.LayerIds);
        }

        public void Fetch(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data)
        {
            // Throws only when all three lists fail. For example, three CvdIds with three parts
            // pass even if ContainerIds and LayerIds are null.
            if (CouldNotFetchCvds(dataToFetch, data) &&
                CouldNotFetchContainers(dataToFetch, data) && CouldNotFetchLayers(dataToFetch, data))
            {
                throw new UnableToFetchDataException("Internal error in fetching infrastructure");
            }
            try
            {
                InternalFetch(dataToFetch, data);
            }
            catch (System.ServiceModel.FaultException)
            {
                // FaultExceptions, such as those from WrapDiskOperation, are rethrown unchanged so
                // their fault codes reach the caller.
                throw;
            }
            catch (Exception ex)
            {
                throw new UnableToFetchDataException("General error during data fetching.", ex);
            }
        }

        /// <summary>
        /// Keeps the first item for each key and ignores later duplicates. A null key makes
        /// Dictionary throw ArgumentNullException.
        /// </summary>
        protected IDictionary<TIndex, TData> HashValues<TIndex, TData>(IList<TData> data,
            Func<TData, TIndex> getKey)
        {
            var result = new Dictionary<TIndex, TData>();
            foreach (var item in data)
            {
                var key = getKey.Invoke(item);
                if (!result.ContainsKey(key))
                {
                    result.Add(key, item);
                }
            }
            return result;
        }
    }
}
