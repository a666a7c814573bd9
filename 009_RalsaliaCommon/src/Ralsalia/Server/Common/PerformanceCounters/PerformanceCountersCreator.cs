/*
 * Registers operating-system performance counters for a category, using attribute data read by
 * reflection from a per-category provider. GetProvider maps the category enum to a provider that
 * is created on first use and cached in a static field. Subscription walks the provider's fields
 * and subscribes each field that carries exactly one PerfCounter attribute. If that throws, it
 * rebuilds the whole category from GetCounterCreationData, which walks the same fields, and
 * subscribes again; an exception from that second attempt reaches the caller.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using Ralsalia.Common;
using Ralsalia.Common.PerformanceCounters;
using Ralsalia.Common.Logger;

namespace Ralsalia.Server.Common.PerformanceCounters
{
    /// <summary>
    /// Class used for creating performance counters according to use case.
    /// </summary>
    public static class PerformanceCountersCreator
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PerformanceCountersCreator));
 
        /// <summary>
        /// Each provider is created on the first GetProvider call for its category and reused
        /// afterwards.
        /// </summary>
        private static IPerformanceCounterCreatorInfoProvider managementInfoProvider;
        private static IPerformanceCounterCreatorInfoProvider serverInfoProvider;
 
        /// <summary>
        /// Performance counters main entry point. Subscribe performance counter
        ///  for a specified <seealso cref="PerformanceCountersCategoryType"/>
        /// </summary>
        /// <param name="categoryType"></param>
        public static void SubscribePerformanceCounter(PerformanceCountersCategoryType categoryType)
        {
            // An unsupported category makes GetProvider throw InvalidOperationException before any
            // counter is touched.
            SubscribePerformanceCounter(GetProvider(categoryType));
        }
 
        /// <summary>
        /// Subscribe performance counters to OS
        /// </summary>
        private static void SubscribePerformanceCounter(IPerformanceCounterCreatorInfoProvider infoProvider)
        {
            foreach (var ci in infoProvider.GetCounterFields())
            {
                var cav = ci.GetCustomAttributes(typeof(PerfCounterAttribute), false);
                
                // Fields with no PerfCounter attribute are skipped. Inherit is false, so only
                // attributes declared on the field itself count.
                if (cav.Length != 1)
                {
                    continue;
                }
 
                var pca = (PerfCounterAttribute)cav[0];
                SubscribePerformanceCounterAndCreateCategoryIfDoesntExist(infoProvider, pca);
            }
        }
 
        /// <summary>
        /// Subscribe performance counter
        /// If Performance counter category is corrupted, will try to recreate it
        /// </summary>
        /// <param name="infoProvider"></param>
        /// <param name="perfAttrib"></param>
        private static void SubscribePerformanceCounterAndCreateCategoryIfDoesntExist(IPerformanceCounterCreatorInfoProvider infoProvider, PerfCounterAttribute perfAttrib)
        {
            try
            {
                PerformanceCountersUtils.SubscribePerformanceCounter<Ralsalia.Common.Stat.CounterNames>(
                        infoProvider.CategoryName(), 
                        infoProvider.InstanceType(),
                        perfAttrib.Name, 
                        perfAttrib.PerfCounterName);
            }
            catch (Exception exPerfCounter)
            {
                logger.ErrorFormat("Failed to subscribe to performance counter {0}, category {1}," +
                    " ex: {2}", perfAttrib.PerfCounterName, perfAttrib.Name, exPerfCounter);
 
                // Try to recreate the performance counter (key doesn't exist error maybe)
                try
                {
                    // The category is recreated with creation data for every attributed field of
                    // the provider, not only the failing counter. The public overload is used, so
                    // it resolves the provider again through GetProvider.
                    PerformanceCountersUtils.CreateCategory(
                            infoProvider.CategoryName(), 
                            GetCounterCreationData(infoProvider.CategoryName()));
                    logger.InfoFormat("Creating category {0} succeeded!", infoProvider.CategoryName());
                }
                catch (Exception exCreateCategoryFailed)
                {
                    logger.ErrorFormat("Failed to recreate performance counter category {0}, ex: {1}", infoProvider.CategoryName(), exCreateCategoryFailed);
                }
 
                // This retry runs whether or not recreation succeeded and sits outside any try. A
                // second failure therefore propagates and stops the loop in
                // SubscribePerformanceCounter, leaving later counters unsubscribed.
                PerformanceCountersUtils.SubscribePerformanceCounter<Ralsalia.Common.Stat.CounterNames>(
                        infoProvider.CategoryName(), 
                        infoProvider.InstanceType(),
                        perfAttrib.Name, 
                        perfAttrib.PerfCounterName);
            }
        }
 
        /// <summary>
        /// Builds one creation entry per attributed field, in the order reflection returns the
        /// fields, for use when the category is created.
        /// </summary>
        public static CounterCreationData[] GetCounterCreationData(PerformanceCountersCategoryType categoryType)
        {
            return GetCounterCreationData(GetProvider(categoryType));
        }
 
        private static CounterCreationData[] GetCounterCreationData(IPerformanceCounterCreatorInfoProvider infoProvider)
        {
            var cdcol = new List<CounterCreationData>();
            foreach (var ci in infoProvider.GetCounterFields())
            {
                var cav = ci.GetCustomAttributes(typeof(PerfCounterAttribute), false);
                
                if (cav.Length != 1)
                {
                    continue;
                }
 
                var pca = (PerfCounterAttribute)cav[0];
                cdcol.Add(PerformanceCountersUtils.CreateCounter(pca.Name, pca.Desc, pca.PerfCounterType));
            }
 
            // A provider with no attributed fields yields an empty array.
            return cdcol.ToArray();
        }
 
        private static IPerformanceCounterCreatorInfoProvider GetProvider(
            PerformanceCountersCategoryType categoryType)
        {
            // Both supported cases follow the same create-once pattern, and each category keeps
            // its own provider instance.
            switch (categoryType)
            {
                case PerformanceCountersCategoryType.Server:
                    if (serverInfoProvider == null)
                    {
                        serverInfoProvider = new PerformanceCountersCreatorServerInfoProvider();
                    }
 
                    return serverInfoProvider;
                case PerformanceCountersCategoryType.Management:
                    if (managementInfoProvider == null)
                    {
                        managementInfoProvider = new PerformanceCountersCreatorManagementInfoProvider();
                    }
 
                    return managementInfoProvider;
                default:
                    throw new InvalidOperationException("Non-supported category used");
            }
        }        
    }
}
