/*
 * Keeps one incoming/outgoing rate limiter pair per subnet bandwidth rule on this server and feeds
 * measured usage back into the shared allocation store. UpdateUsageAndDemands records each
 * limiter's average throughput as a demand, lets the chosen algorithm recalculate allocations, and
 * remembers the rule list. UpdateRateLimiters later rebuilds allocations for that remembered list
 * and applies them to existing or newly created limiters. It then swaps in the new limiter set and
 * disposes limiters whose rules disappeared. The onChange callback runs when rules were added or
 * removed, or after a configured number of quiet updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;
using Ralsalia.Net.Throttling;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Enums;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    public class BandwidthAllocationManager : IBandwidthAllocationManager
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BandwidthAllocationManager));

        private readonly IDatabaseEnvironment environment;
        private readonly IScheduler scheduler;
        private readonly int serverId;
        private readonly ILinkRateLimiterCreator linkRateLimiterCreator;
        private readonly IAllocationLogicProvider logicProvider;

        
        /// <summary>
        /// Counts UpdateRateLimiters calls since the last recalculation. It is reset to 0 whenever
        /// onChange runs.
        /// </summary>
        private int updateCounter;

        /// <summary>
        /// A rule with no IPv4 subnet mask is named by its Site instead.
        /// </summary>
        public static string GetRuleName(SubnetBandwidthLimit limit)
        {
            return limit.SubnetMaskV4 == null ? limit.Site : NetUtils.DecodeSubnetMaskV4(limit.SubnetMaskV4.Value);
        }

        public BandwidthAllocationManager(IDatabaseEnvironment environment, IScheduler scheduler, ILinkRateLimiterCreator linkRateLimiterCreator,
            IAllocationLogicProvider logicProvider, int serverId)
        {
            this.environment = environment;
            this.scheduler = scheduler;
            this.serverId = serverId;
            this.linkRateLimiterCreator = linkRateLimiterCreator;
            this.logicProvider = logicProvider;
        }

        /// <summary>
        /// Current limiters, keyed by the rule objects they enforce. The whole dictionary is
        /// replaced by each UpdateRateLimiters call, never edited in place.
        /// </summary>
        private IDictionary<SubnetBandwidthLimit, ILinkRateLimiter> subnetLimiters =
            new Dictionary<SubnetBandwidthLimit, ILinkRateLimiter>();

        /// <summary>
        /// Starts empty, so UpdateRateLimiters builds no limiters until UpdateUsageAndDemands has
        /// stored a list.
        /// </summary>
        private IList<SubnetBandwidthLimit> ongoingLimits = new List<SubnetBandwidthLimit>();

        /// <summary>
        /// Last pacing reset time pushed to the limiters. It starts at 1000 to match the
        /// configuration default, so nothing is re-applied until the setting changes.
        /// </summary>
        private int pacingResetInterval = 1000;
        /// <summary>
        /// Re-read from configuration only when a recalculation runs, so a new value takes effect
        /// after the next recalculation.
        /// </summary>
        private int updatesPerRecalculation = 30;

        private static double ReadCheckedEfficiencyConfiguration()
        {
            double efficiencyCoefficient = ConfigEnvironment.GetConfigNumericDouble("bandwidthLimitEffectiveMultiplier",
                0.85);

            // Values outside 0..1 fall back to 0.85. A value of exactly 0 is accepted and would
            // make the divisions in UpdateUsageAndDemands produce infinity or NaN.
            if (efficiencyCoefficient < 0 || efficiencyCoefficient > 1)
            {
                efficiencyCoefficient = 0.85;
            }

            return efficiencyCoefficient;
        }

        /// <summary>
        /// Only rules that already have a limiter report usage. A rule seen for the first time gets
        /// no demand update until a later call, after UpdateRateLimiters has created its limiter.
        /// </summary>
        public void UpdateUsageAndDemands(IList<SubnetBandwidthLimit> limits)
        {
            environment.Storage.RunUpdate(s =>
            {
                var newRules = BuildBandwidthAllocations(s, limits);

                double efficiencyCoefficient = ReadCheckedEfficiencyConfiguration();

                var algorithm = logicProvider.GetAllocationLogic();

                foreach (long id in newRules.Keys)
                {
                    BandwidthAllocation allocation = newRules[id];

                    if (subnetLimiters.ContainsKey(allocation.Rule))
                    {
                        // Measured throughput is divided by the efficiency coefficient to express
                        // it in allocation units, because UpdateRateLimiters multiplies
                        // allocations by the same coefficient. Example: 850 measured / 0.85 =
                        // 1000.
                        allocation.IncomingAllocation.LastAverageUsage =
                        (long?)
                            Math.Round(
                                subnetLimiters[allocation.Rule].In.BandwidthSensor.GetAverageThroughput() /
                                efficiencyCoefficient, 0);
                        allocation.OutgoingAllocation.LastAverageUsage =
                        (long?)
                            Math.Round(
                                subnetLimiters[allocation.Rule].Out.BandwidthSensor.GetAverageThroughput() /
                                efficiencyCoefficient, 0);
                        algorithm.UpdateAllocationDemands(allocation);
                    }
                }

                // Flushes the changed demand values to the session before the algorithm
                // recalculates within the same session.
                s.Flush();
                algorithm.RecalculateCurrentAllocations(s);
            });

            // Assigned after the storage update, so the list drives the next UpdateRateLimiters
            // call.
            ongoingLimits = limits;
        }

        /// <summary>
        /// Pairs each limit with its stored incoming and outgoing allocation rows, keyed by limit
        /// Id. When Ids repeat, the later limit wins.
        /// </summary>
        private IDictionary<long, BandwidthAllocation> BuildBandwidthAllocations(NHibernate.ISession s,
            IEnumerable<SubnetBandwidthLimit> limits)
        {
            IList<SubnetBandwidthAllocation> allocations = environment.CommonStorageOperations.GetBandwidthAllocations(s, serverId);

            var newRules = new Dictionary<long, BandwidthAllocation>();
            foreach (SubnetBandwidthLimit allocation in limits)
            {
                newRules[allocation.Id] = new BandwidthAllocation(allocation,
                    subnetLimiters.ContainsKey(allocation) ? subnetLimiters[allocation] : null);
            }

            // Stored rows for rules not in the list are skipped. Any direction other than Incoming
            // fills the outgoing slot, and a later row overwrites an earlier one for the same
            // slot.
            foreach (SubnetBandwidthAllocation allocation in allocations.Where(allocation => newRules.ContainsKey(allocation.RuleId)))
            {
                if (allocation.Direction == LinkDirection.Incoming)
                {
                    newRules[allocation.RuleId].IncomingAllocation = allocation;
                }
                else
                {
                    newRules[allocation.RuleId].OutgoingAllocation = allocation;
                }
            }

            // remove incomplete rules
            return newRules.Where(x => x.Value.IncomingAllocation != null && x.Value.OutgoingAllocation != null)
                   .ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// Each call rebuilds the full limiter set from ongoingLimits. Rules lacking either stored
        /// direction are dropped from the set, and their old limiters are released.
        /// </summary>
        public void UpdateRateLimiters(Action onChange)
        {
            var limiters = new Dictionary<SubnetBandwidthLimit, ILinkRateLimiter>();

            var numChangedRules = 0;
            updateCounter++;

            double efficiencyCoefficient = ReadCheckedEfficiencyConfiguration();

            logger.VerboseFormat("Throughput allowed efficiency is: {0}", efficiencyCoefficient);

            int pacingResetTime = ConfigEnvironment.GetConfigNumericInt("bandwidthLimitPacingResetTime", 1000);

            // Read-only query over the list stored by the last UpdateUsageAndDemands call.
            var newRules = environment.Storage.RunQuery(s => BuildBandwidthAllocations(s, ongoingLimits));

            foreach (long ruleId in newRules.Keys)
            {
                var rule = newRules[ruleId].Rule;
                string ruleName = GetRuleName(rule);

                // Reuses the existing limiter for the rule when present; otherwise creates one and
                // counts it as a changed rule.
                var subnetLimiter = CreateLinkRateLimiter(rule, ruleName, pacingResetTime, ref numChangedRules);

                // Example: a current allocation of 1000 with coefficient 0.85 gives an allowed
                // throughput of 850. With no current allocation, the allowed throughput is
                // positive infinity.
                var allowed_in = SetDirectionAllocation(newRules[ruleId].IncomingAllocation, efficiencyCoefficient);
                var allowed_out = SetDirectionAllocation(newRules[ruleId].OutgoingAllocation, efficiencyCoefficient);

                subnetLimiter.In.MaxAllowedThroughput = allowed_in;
                subnetLimiter.Out.MaxAllowedThroughput = allowed_out;

                limiters[rule] = subnetLimiter;

                logger.VerboseFormat("Applying rule: [{0}, rule total incoming: {1:0} KB/s,  server incoming: {2:0} KB/s, rule total outgoing: {3:0} KB/s, server outgoing: {4:0} KB/s]",
                    ruleName, GetSpeedPresentation(rule.UploadLimit),
                    GetSpeedPresentation(allowed_in), GetSpeedPresentation(rule.DownloadLimit), 
                    GetSpeedPresentation(allowed_out));
            }

            // Removals are found and counted only here, after all kept and created limiters are
            // known.
            SwapAndReleaseUnusedLimiters(onChange, limiters, numChangedRules, pacingResetTime);
        }

        public IDictionary<SubnetBandwidthLimit, ILinkRateLimiter> Limiters
        {
            get { return subnetLimiters; }
        }

        /// <summary>
        /// The new set replaces the current one before any release. Released limiters are disposed
        /// only when a recalculation runs, which is always the case when there are any, because
        /// their count is added to numChangedRules.
        /// </summary>
        private void SwapAndReleaseUnusedLimiters(Action onChange,
            IDictionary<SubnetBandwidthLimit, ILinkRateLimiter> limiters, int numChangedRules, int pacingResetTime)
        {
            IDictionary<SubnetBandwidthLimit, ILinkRateLimiter> limitersToRelease =
                subnetLimiters.Where(pair => !limiters.ContainsKey(pair.Key)).
                ToDictionary(pair => pair.Key, pair => pair.Value);
            numChangedRules += limitersToRelease.Count;

            subnetLimiters = limiters;
            // Runs after the swap, so a changed pacing time reaches every limiter in the new set.
            // New limiters already got it when they were created.
            AdjustPacingResetInterval(pacingResetTime);

            logger.VerboseFormat("Number of changed rules: {0}", numChangedRules);

            // With the default of 30, the 30th consecutive call without rule changes still forces
            // a recalculation.
            if (numChangedRules != 0 || updateCounter >= updatesPerRecalculation)
            {
                RecalculateRelevantRules(onChange, limitersToRelease);
            }
        }

        private void RecalculateRelevantRules(Action onChange, IDictionary<SubnetBandwidthLimit, ILinkRateLimiter> limitersToRelease)
        {
            logger.TraceFormat("Recalculating relevant rules");

            UpdateRecalculationSettings();

            // onChange runs before the unused limiters are disposed.
            onChange();
            ReleaseUnusedLimiters(limitersToRelease);
        }

        private void UpdateRecalculationSettings()
        {
            updateCounter = 0;
            updatesPerRecalculation = ConfigEnvironment.GetConfigNumericInt("bandwidthLimitNumberofUpdatesPerRecalculation", 30);
        }

        private ILinkRateLimiter CreateLinkRateLimiter(SubnetBandwidthLimit limit, string ruleName, int pacingResetTime, ref int numChangedRules)
        {
            ILinkRateLimiter subnetLimiter;
            if (!subnetLimiters.TryGetValue(limit, out subnetLimiter))
            {
                logger.TraceFormat("Creating new rule: [{0}]", ruleName);
                subnetLimiter = linkRateLimiterCreator.CreateLinkRateLimiter(scheduler, ruleName, pacingResetTime);
                numChangedRules++;
            }
            return subnetLimiter;
        }

        private static double GetSpeedPresentation(long? speed)
        {
            if (speed == null)
            {
                return double.PositiveInfinity;
            }
            return MathUtils.BytesToKBytes(speed.Value);
        }

        private static double GetSpeedPresentation(double speed)
        {
            // NaN and positive infinity are shown as infinity. Other values are truncated to a
            // whole number before conversion to kilobytes.
            return GetSpeedPresentation(!double.IsNaN(speed) && !double.IsPositiveInfinity(speed) ? (long?)speed : null);
        }

        private static double SetDirectionAllocation(SubnetBandwidthAllocation allocation, double efficiencyCoefficient)
        {
            if (allocation.CurrentAllocation == null)
            {
                return double.PositiveInfinity;
            }
            return allocation.CurrentAllocation.Value * efficiencyCoefficient;
        }

        private void AdjustPacingResetInterval(int pacingResetTime)
        {
            if (pacingResetInterval != pacingResetTime)
            {
                pacingResetInterval = pacingResetTime;
                foreach (KeyValuePair<SubnetBandwidthLimit, ILinkRateLimiter> pair in subnetLimiters)
                {
                    pair.Value.In.PacingResetTime = pacingResetInterval;
                    pair.Value.Out.PacingResetTime = pacingResetInterval;
                }
            }
        }

        /// <summary>
        /// Disposes both directions by casting them to IDisposable.
        /// </summary>
        private static void ReleaseUnusedLimiters(IDictionary<SubnetBandwidthLimit, ILinkRateLimiter> limitersToRelease)
        {
            foreach (KeyValuePair<SubnetBandwidthLimit, ILinkRateLimiter> pair in limitersToRelease)
            {
                string ruleName = GetRuleName(pair.Key); 
                logger.TraceFormat("Removing rule: [{0}]", ruleName);
                ((IDisposable)pair.Value.In).Dispose();
                ((IDisposable)pair.Value.Out).Dispose();
            }
        }
    }
}
