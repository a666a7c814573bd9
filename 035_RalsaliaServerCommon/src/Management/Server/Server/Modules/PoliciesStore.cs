using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Policies, the factory policy and BI rules in the database. A policy row holds the policy as
    /// the administrator wrote it (Image) and as the desktops get it, laid over the factory policy
    /// (MergedImage), both as UTF-8 XML; a change is a new version of the policy. The factory
    /// policy is the FactoryPolicy entry of the image store; setting it moves every policy to the
    /// next factory version and merges it again.
    /// </summary>
    public class PoliciesStore : IPoliciesStore
    {
        /// <summary>
        /// The folder the servers name the policy files in ("Policies\" followed by the policy
        /// identifier).
        /// </summary>
        public const string PolicyPath = "Policies\\";
        public const string BiRulesPath = "BiRules\\";

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PoliciesStore));

        private readonly IServerCommonEnvironment environment;
        private readonly IManagementEnvironment management;
        private readonly IPolicyMerger policyMerger;

        public PoliciesStore(IServerCommonEnvironment environment, IManagementEnvironment management, IPolicyMerger policyMerger)
        {
            this.environment = environment;
            this.management = management;
            this.policyMerger = policyMerger;
        }

        private IStorage Storage
        {
            get { return environment.Storage; }
        }

        private IManagementStorageOperations Operations
        {
            get { return environment.ManagementStorageOperations; }
        }

        private ICommonStorageOperations CommonOperations
        {
            get { return environment.CommonStorageOperations; }
        }

        private Modules.ISimpleValidations Validate
        {
            get { return management.CreateSimpleValidations(); }
        }

        public static byte[] Serialize<T>(T content)
        {
            using (var stream = new MemoryStream())
            {
                new XmlSerializer(typeof(T)).Serialize(stream, content);
                return stream.ToArray();
            }
        }

        private static T Deserialize<T>(byte[] image) where T : class
        {
            return image == null || image.Length == 0 ? null : XmlUtils.XmlDeserializeFromString<T>(image);
        }

        private byte[] Merged(ISession session, DesktopPolicy userPolicy)
        {
            return Serialize(policyMerger.MergePolicies(userPolicy, null, FactoryPolicy(session)));
        }

        private DesktopPolicy FactoryPolicy(ISession session)
        {
            ImageStore entity = CommonOperations.GetImageStoreEntity(session, (short)ImageEntityType.FactoryPolicy);
            return entity == null ? null : Deserialize<DesktopPolicy>(entity.Image);
        }

        public PolicyIdentifier AddPolicy(DesktopPolicy userPolicy, string name, string description)
        {
            Validate.PolicyNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.ADD_POLICY_FAILED);
            Validate.PolicyDoesntExist(name, ServerEventMajorCode.ADD_POLICY_FAILED);
            Validate.ValidateUploadPolicy(userPolicy, ServerEventMajorCode.ADD_POLICY_FAILED);
            logger.DebugFormat("Adding policy {0}", name);
            return Storage.RunUpdate(s => Operations.AddPolicy(s, name, description, PolicyPath, Operations.GetFactoryPolicyVersion(s),
                                                               Serialize(userPolicy), Merged(s, userPolicy)));
        }

        /// <summary>
        /// The new version is the latest one's major version plus one; the policy keeps its name,
        /// description, factory version and upload setting.
        /// </summary>
        public PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy userPolicy)
        {
            Validate.PolicyExists(policyIdentifier, ServerEventMajorCode.EDIT_POLICY_FAILED);
            return Storage.RunUpdate(s =>
                {
                    Policy latest = Operations.GetLatestPolicy(s, policyIdentifier.ID, false);
                    var newVersion = new PolicyIdentifier(latest.PolicyId, new ImageVersion(latest.MajorVersion + 1, 0), new ImageVersion(latest.FactoryVersion, 0));
                    logger.DebugFormat("Updating policy {0} to {1}", policyIdentifier, newVersion);
                    return Operations.CreateNewPolicyVersion(s, newVersion, PolicyPath, latest.NoUploads, Serialize(userPolicy), Merged(s, userPolicy));
                });
        }

        /// <summary>
        /// Policies that do not exist fail the whole call; those still assigned to CVDs are left
        /// (and reported by the validation), the others are removed.
        /// </summary>
        public void RemovePolicies(IList<PolicyIdentifier> identifiers)
        {
            Storage.RunUpdate(s =>
                {
                    IList<Policy> policies = Operations.GetPolicies(s, identifiers);
                    Validate.ValidatePoliciesExists(identifiers, policies, ServerEventMajorCode.REMOVE_POLICY_FAILED);
                    foreach (Policy policy in Validate.ValidatePoliciesAreNotInUse(policies, identifiers.Count, ServerEventMajorCode.REMOVE_POLICY_FAILED))
                    {
                        Operations.RemovePolicy(s, policy.GetPolicyIdentifier());
                    }
                });
        }

        /// <summary>
        /// Null for a policy not stored.
        /// </summary>
        public DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier)
        {
            Policy policy = Storage.RunQuery(s => CommonOperations.GetPolicyByIdentifier(s, policyIdentifier, true));
            return policy == null ? null : Deserialize<DesktopPolicy>(policy.Image);
        }

        public IList<DesktopPolicy> GetAllPolicyContent()
        {
            return Storage.RunQuery(s => Operations.GetPolicies(s)).Select(p => Deserialize<DesktopPolicy>(p.Image)).ToList();
        }

        /// <summary>
        /// Null while no factory policy was set.
        /// </summary>
        public DesktopPolicy GetFactoryPolicyContent()
        {
            return Storage.RunQuery(s => FactoryPolicy(s));
        }

        public void SetFactoryPolicy(DesktopPolicy desktopPolicy)
        {
            Storage.RunUpdate(s =>
                {
                    int factoryVersion = Operations.GetFactoryPolicyVersion(s).Major + 1;
                    CommonOperations.SetImageStoreEntity(s, Serialize(desktopPolicy), (short)ImageEntityType.FactoryPolicy);
                    CommonOperations.UpgradeAllPolicies(s, factoryVersion);
                    foreach (Policy policy in CommonOperations.ListAllDbPolicies(s).List<Policy>())
                    {
                        DesktopPolicy userPolicy = Deserialize<DesktopPolicy>(policy.Image);
                        if (userPolicy != null)
                        {
                            policy.MergedImage = Serialize(policyMerger.MergePolicies(userPolicy, null, desktopPolicy));
                            s.Update(policy);
                        }
                    }
                    logger.InfoFormat("Factory policy set, policies moved to factory version {0}", factoryVersion);
                });
        }

        /// <summary>
        /// New BI rules are a draft until they are made the default.
        /// </summary>
        public BIRulesId AddBiRules(BiRules biRules, string name, string description)
        {
            Validate.BiRulesNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.ADD_BI_RULES_FAILED);
            Validate.ValidateBiRulesDoesntExist(name, ServerEventMajorCode.ADD_BI_RULES_FAILED);
            return Storage.RunUpdate(s => Operations.AddBiRulesDetails(s, name, description, BiRulesPath, BiRulesStatus.Draft, Serialize(biRules)).BiRulesId);
        }

        /// <summary>
        /// The default rules are kept; the others are marked obsolete.
        /// </summary>
        public void RemoveBiRulesDetails(IList<BIRulesId> biRulesIds)
        {
            Storage.RunUpdate(s =>
                {
                    IList<BiRulesDetails> details = CommonOperations.GetBiRulesDetails(s, biRulesIds, false);
                    Validate.ValidateBiRulesDetailsExists(biRulesIds, details, ServerEventMajorCode.REMOVE_BI_RULES_FAILED);
                    foreach (BiRulesDetails rules in Validate.ValidateBiRulesDetailsStatusIsNotDefault(details, biRulesIds.Count, ServerEventMajorCode.REMOVE_BI_RULES_FAILED))
                    {
                        Operations.RemoveBiRulesDetails(s, rules);
                    }
                });
        }

        public void SetAsDefaultRules(BIRulesId biRulesId)
        {
            Storage.RunUpdate(s =>
                {
                    Validate.ValidateBiRuleDetailsExists(biRulesId, CommonOperations.GetBiRulesDetails(s, biRulesId, false), ServerEventMajorCode.SET_DEFAULT_BI_RULES_FAILED);
                    Operations.SetDefaultBiRulesDetails(s, biRulesId);
                });
        }

        public void UpdateBiRulesInfo(BIRulesId biRulesId, string name, string description)
        {
            Validate.BiRulesNameAndDescriptionLengthOk(name, description, ServerEventMajorCode.EDIT_BI_RULES_FAILED);
            Validate.ValidateBiRulesNameAvaialble(name, biRulesId, ServerEventMajorCode.EDIT_BI_RULES_FAILED);
            Storage.RunUpdate(s => Operations.UpdateBiRulesDetailsInfo(s, biRulesId, name, description));
        }

        /// <summary>
        /// Null for rules not stored.
        /// </summary>
        public BiRules GetBiRulesContent(BIRulesId biRulesId)
        {
            BiRulesDetails details = Storage.RunQuery(s => CommonOperations.GetBiRulesDetails(s, biRulesId, true));
            return details == null ? null : Deserialize<BiRules>(details.Image);
        }

        /// <summary>
        /// The CVD is assigned the base and app layers under the draft rules, and the test task
        /// runs them; it restores the CVD's own policy when it ends.
        /// </summary>
        public void TestBiRulesDraft(ISession session, BiRulesDetails details, Pvd pvd, BaseImage baseImage, IList<BaseImage> layers, Task task)
        {
            management.CreateBaseImagesStore().AssignBiForTestBiRules(session, pvd, baseImage, layers, details.BiRulesId, task.TaskId);
            management.CreateTaskCreator().TestBiRulesDraft(details.BiRulesId, pvd.PvdId, pvd.Policy.GetPolicyIdentifier(), task);
        }
    }
}
