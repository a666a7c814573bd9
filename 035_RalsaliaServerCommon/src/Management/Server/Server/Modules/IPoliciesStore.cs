/*
 * Contract for storing desktop policies and base image rules, each under its own id type. Policies
 * are added with a name and description, updated, removed, and read singly or all together, and a
 * factory policy can be read or replaced. Rules are added, removed, made the default, renamed and
 * read.
 */
using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IPoliciesStore
    {
        PolicyIdentifier AddPolicy(DesktopPolicy userPolicy, string name, string description);

        PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy userPolicy);

        void RemovePolicies(IList<PolicyIdentifier> identifiers);

        DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier);

        IList<DesktopPolicy> GetAllPolicyContent();

        DesktopPolicy GetFactoryPolicyContent();

        void SetFactoryPolicy(DesktopPolicy desktopPolicy);

        BIRulesId AddBiRules(BiRules biRules, string name, string description);

        void RemoveBiRulesDetails(IList<BIRulesId> biRulesIds);

        void SetAsDefaultRules(BIRulesId biRulesId);

        void UpdateBiRulesInfo(BIRulesId biRulesId, string name, string description);

        BiRules GetBiRulesContent(BIRulesId biRulesId);

        /// <summary>
        /// This is the only member that takes an NHibernate session and a Task; it tests draft
        /// rules against a CVD, a base image and layers.
        /// </summary>
        void TestBiRulesDraft(ISession session, BiRulesDetails details, Pvd pvd, BaseImage baseImage, IList<BaseImage> layers, Task task);

    }
}
