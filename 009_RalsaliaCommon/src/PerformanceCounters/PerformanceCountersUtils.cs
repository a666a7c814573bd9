/*
 * Creates and deletes multi-instance performance counter categories and connects single counters
 * to the statistics manager. Enum overloads turn a category or instance type into fixed name and
 * help strings and forward to the string overloads. Subscribing opens a writable counter, wraps it
 * in a PerformanceCounterUpdater, and registers that with the StatManager singleton under the
 * chosen statistic name. Later statistic updates then flow into the counter.
 */
using System;
using System.Diagnostics;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Stat;

namespace Ralsalia.Common.PerformanceCounters
{
    public static class PerformanceCountersUtils
    {
        public static void CreateCategory(PerformanceCountersCategoryType categoryType, CounterCreationData[] counterCreationDatas)
        {
            CreateCategory(GetPerformanceCounterCategoryName(categoryType), 
                           GetPerformanceCounterCategoryHelp(categoryType), 
                           counterCreationDatas);
        }

        public static void CreateCategory(string categoryName, string categoryHelp, 
            CounterCreationData[] counterCreationDatas)
        {
            // The array is copied into the collection type that PerformanceCounterCategory.Create
            // takes.
            var ccdCollection = new CounterCreationDataCollection(counterCreationDatas);
            
            try
            {
                // MultiInstance is needed because counters are always opened with an instance
                // name, as CreatePerformanceCounter shows.
                PerformanceCounterCategory.Create(categoryName, categoryHelp,
                    PerformanceCounterCategoryType.MultiInstance, ccdCollection);
            }
            catch (InvalidOperationException e)
            {
                // An existing category surfaces as InvalidOperationException; it is rethrown as
                // CategoryAlreadyExistsException wrapping the original, so callers can catch that
                // case by type.
                if(ExceptionUtils.IsCategoryAlreadyExistException(e))
                {
                    throw new CategoryAlreadyExistsException(e);
                } 
            }  
        }

        public static void DeleteCategory(PerformanceCountersCategoryType categoryType)
        {
            DeleteCategory(GetPerformanceCounterCategoryName(categoryType));
        }
        
        public static void DeleteCategory(string categoryName)
        {
            // Checked first so that deleting an absent category only writes a console note instead
            // of calling Delete on it.
            if (PerformanceCounterCategory.Exists(categoryName))
            {
                PerformanceCounterCategory.Delete(categoryName);
            }
            else
            {
                Console.WriteLine("Performance category doesnt exist, not trying to delete: " + categoryName);
            }
        }

        /// <summary>
        /// Builds one counter definition for the array passed to CreateCategory; nothing is
        /// registered until the category is created.
        /// </summary>
        public static CounterCreationData CreateCounter(string counterName, string counterHelp,
            PerformanceCounterType counterType)
        {
            return new CounterCreationData
            {
                CounterName = counterName,
                CounterHelp = counterHelp,
                CounterType = counterType
            };
        }

        /// <summary>
        /// Forwards to the same string overload as the four-argument version.
        /// </summary>
        public static void SubscribePerformanceCounter<TCounterNames>(PerformanceCountersCategoryType categoryType,
            PerformanceCountersInstanceType instanceType, string perfCounterName, 
            TCounterNames counterName, bool readOnly)
        {
            SubscribePerformanceCounter(GetPerformanceCounterCategoryName(categoryType),
                GetPerformanceCounterInstanceName(instanceType), perfCounterName, counterName);
        }

        public static void SubscribePerformanceCounter<TCounterNames>(PerformanceCountersCategoryType categoryType, 
            PerformanceCountersInstanceType instanceType, string perfCounterName, TCounterNames counterName)
        {
            SubscribePerformanceCounter(GetPerformanceCounterCategoryName(categoryType),
                GetPerformanceCounterInstanceName(instanceType), perfCounterName, counterName);
        }

        /// <summary>
        /// Each call opens a new counter object and a new updater whose running total starts at
        /// zero.
        /// </summary>
        public static void SubscribePerformanceCounter<TCounterNames>(string categoryName, string instanceName,
            string perfCounterName, TCounterNames counterName)
        {
            var performanceCounter = CreatePerformanceCounter(categoryName, instanceName, perfCounterName);
            ICounterSubscriber<TCounterNames> performanceCounterUpdater = new PerformanceCounterUpdater<TCounterNames>(performanceCounter);
            // The updater is handed to the StatManager singleton and no reference is kept here, so
            // this class never disposes it.
            StatManager<TCounterNames>.Instance.Subscribe(counterName, performanceCounterUpdater);
        }
        
        private static PerformanceCounter CreatePerformanceCounter(string categoryName, string instanceName, 
            string perfCounterName)
        {
            // The final false opens the counter writable, which PerformanceCounterUpdater needs in
            // order to set RawValue.
            return new PerformanceCounter(categoryName, perfCounterName, instanceName, false);
        }

        private static string GetPerformanceCounterInstanceName(PerformanceCountersInstanceType instanceType)
        {
            switch (instanceType)
            {
                case PerformanceCountersInstanceType.Server:
                    return "Server";
                case PerformanceCountersInstanceType.Management: 
                    return "Management";
                default:
                    // Any other enum value, such as a cast integer, throws ArgumentException.
                    throw new ArgumentException("Invalid instance type given.");
            }
        }

        /// <summary>
        /// Name and help lookups switch over the same cases; a type added to the enum needs a
        /// branch in both methods, or the lookup throws.
        /// </summary>
        private static string GetPerformanceCounterCategoryName(PerformanceCountersCategoryType categoryType)
        {
            switch (categoryType)
            {
                case PerformanceCountersCategoryType.Server: 
                    return "EvteTo Mirage Server";
                case PerformanceCountersCategoryType.Management: 
                    return "EvteTo Mirage Management Server";
                default:
                    throw new ArgumentException("Invalid category type given.");
            }
        }

        private static string GetPerformanceCounterCategoryHelp(PerformanceCountersCategoryType categoryType)
        {
            switch (categoryType)
            {
                case PerformanceCountersCategoryType.Server:
                    return "EvteTo Mirage Server Performance Counters";
                case PerformanceCountersCategoryType.Management: 
                    return "EvteTo Mirage Management Server Performance Counters";
                default:
                    throw new ArgumentException("Invalid category type given.");
            }
        }
    }
}
