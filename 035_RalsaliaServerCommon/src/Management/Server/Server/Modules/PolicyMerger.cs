using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Lays a user policy over the master (factory) policy, as the desktop receives it: the
    /// master's rules of each area come first and the user's after them, a setting the user policy
    /// leaves out is the master's, a named configuration value of the user replaces the master's,
    /// and the given BI rules (else the user's, else the master's) go with it.
    /// </summary>
    public class PolicyMerger : IPolicyMerger
    {
        public DesktopPolicy MergePolicies(DesktopPolicy userPolicy, BiRules userBiRules, DesktopPolicy masterPolicy)
        {
            DesktopPolicy merged = XmlUtils.CloneSerializableObject(userPolicy);
            if (masterPolicy != null)
            {
                merged.Configuration = Merge(merged.Configuration, masterPolicy.Configuration);
                merged.Volumes = merged.Volumes ?? masterPolicy.Volumes;
                merged.UserArea = Merge(merged.UserArea, masterPolicy.UserArea);
                merged.UnprotectedArea = Merge(merged.UnprotectedArea, masterPolicy.UnprotectedArea);
                merged.DoNotRestoreArea = Merge(merged.DoNotRestoreArea, masterPolicy.DoNotRestoreArea);
                merged.ExtraDedupArea = Merge(merged.ExtraDedupArea, masterPolicy.ExtraDedupArea);
                merged.InfrequentArea = Merge(merged.InfrequentArea, masterPolicy.InfrequentArea);
                merged.StreamingPriorityArea = Merge(merged.StreamingPriorityArea, masterPolicy.StreamingPriorityArea);
                merged.RestoreUserDataArea = Merge(merged.RestoreUserDataArea, masterPolicy.RestoreUserDataArea);
                merged.AlwaysOverrideArea = Merge(merged.AlwaysOverrideArea, masterPolicy.AlwaysOverrideArea);
                merged.ShutdownRules = merged.ShutdownRules ?? masterPolicy.ShutdownRules;
            }
            merged.BiRules = userBiRules ?? merged.BiRules ?? (masterPolicy == null ? null : masterPolicy.BiRules);
            return merged;
        }

        private static ImageArea Merge(ImageArea user, ImageArea master)
        {
            if (user == null || master == null)
            {
                return user ?? master;
            }
            return new ImageArea
                {
                    IncludeList = Concat(master.IncludeList, user.IncludeList),
                    ExcludeList = Concat(master.ExcludeList, user.ExcludeList)
                };
        }

        private static RulesDirectory[] Concat(RulesDirectory[] master, RulesDirectory[] user)
        {
            if (master == null || user == null)
            {
                return user ?? master;
            }
            return master.Concat(user).ToArray();
        }

        private static DesktopPolicyConfiguration Merge(DesktopPolicyConfiguration user, DesktopPolicyConfiguration master)
        {
            if (user == null || master == null)
            {
                return user ?? master;
            }
            if (master.Config != null)
            {
                var userNames = new HashSet<string>((user.Config ?? new ConfigurationType[0]).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
                user.Config = master.Config.Where(c => !userNames.Contains(c.Name)).Concat(user.Config ?? new ConfigurationType[0]).ToArray();
            }
            return user;
        }
    }
}
