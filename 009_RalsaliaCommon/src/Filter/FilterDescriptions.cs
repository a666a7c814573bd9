/*
 * Offers a nested factory API for building filter conditions, for example
 * FilterDescriptions.Cvd.Policy.Name(op, name), where the nesting spells out the path to the
 * field. Each factory method only calls the constructor of a matching concrete filter class. Each
 * such class just passes a fixed ElementProperties member, the operator and the typed value to its
 * string, image-version or plain base. Adding a filterable field means a new subclass bound to its
 * ElementProperties member, plus a factory method here if callers should reach it this way.
 */
namespace Ralsalia.Common.Filter
{
    using System.Runtime.Serialization;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// For clients: create filter specifications for searches and queries
    /// </summary>
    public static class FilterDescriptions
    {
        public class Cvd
        {
            public class Policy
            {
                /// <summary>
                /// The operator is passed through untouched; the name becomes the filter's Value.
                /// </summary>
                public static CvdPolicyNameFilterDescription Name(QueryFilterOperator op, string policyName){
                    return new CvdPolicyNameFilterDescription(op, policyName);}

                /// <summary>
                /// The version stays an ImageVersion in Value rather than being turned into text.
                /// </summary>
                public static CvdPolicyVersionFilterDescription Version(QueryFilterOperator op, ImageVersion version){
                    return new CvdPolicyVersionFilterDescription(op, version);} 
            } // CvdPolicy

            /// <summary>
            /// Sits directly on Cvd, so the call reads FilterDescriptions.Cvd.Name(op, name).
            /// </summary>
            public static CvdNameFilterDescription Name(QueryFilterOperator op, string cvdName)
            {
                return new CvdNameFilterDescription(op, cvdName);
            }

            public class Container
            {
                public static class AdGroup
                {
                    public static CvdContainerAdGroupNameFilterDescription Name(QueryFilterOperator op, string adGroupName)
                    {
                        return new CvdContainerAdGroupNameFilterDescription(op, adGroupName);
                    }

                    /// <summary>
                    /// Builds a filter on the CVD_CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME field,
                    /// although it is reached through AdGroup.
                    /// </summary>
                    public static CvdContainerAdOrganizationalUnitNameFilterDescription OUName(QueryFilterOperator op, string name)
                    {
                        return new CvdContainerAdOrganizationalUnitNameFilterDescription(op, name);
                    }

                    /// <summary>
                    /// Builds a filter on the CVD_CONTAINER_AD_DOMAIN_NAME field, also reached
                    /// through AdGroup.
                    /// </summary>
                    public static CvdContainerAdDomainNameFilterDescription DomainName(QueryFilterOperator op, string name)
                    {
                        return new CvdContainerAdDomainNameFilterDescription(op, name);
                    }
                }
            }
        } // Cvd
    } // FilterDescriptions

    [DataContract]
    public class CvdNameFilterDescription : StringFilterDescription
    {
        /// <summary>
        /// Binds the CVD_NAME field, and cvdName becomes Value.
        /// </summary>
        public CvdNameFilterDescription(QueryFilterOperator op, string cvdName)
            : base(ElementProperties.CVD_NAME, op, cvdName){}
    }

    #region Cvd->Policy

    [DataContract]
    public class CvdPolicyNameFilterDescription : StringFilterDescription
    {
        public CvdPolicyNameFilterDescription(QueryFilterOperator op, string name)
            : base(ElementProperties.CVD_POLICY_NAME, op, name){}
    }

    [DataContract]
    public class CvdPolicyVersionFilterDescription : ImageVersionFilterDescription
    {
        /// <summary>
        /// Binds CVD_POLICY_VERSION through the ImageVersion base, so only a version object can be
        /// the value.
        /// </summary>
        public CvdPolicyVersionFilterDescription(QueryFilterOperator op, ImageVersion version)
            : base(ElementProperties.CVD_POLICY_VERSION, op, version){}
    }

    #endregion

    [DataContract]
    public class CvdAssignmentStatusFilterDescription : FilterDescription
    {
        /// <summary>
        /// No factory method above returns this type, so callers construct it directly. The status
        /// is stored as a boxed int in Value, and equality compares it by value.
        /// </summary>
        public CvdAssignmentStatusFilterDescription(QueryFilterOperator op, int status)
            : base(ElementProperties.CVD_ASSIGNMENT_STATUS, op, status){}
    }

#region Cvd -> Container

    public class CvdContainerAdGroupNameFilterDescription : StringFilterDescription
    {
        /// <summary>
        /// Binds CVD_CONTAINER_AD_GROUP_NAME, with the group name as Value.
        /// </summary>
        public CvdContainerAdGroupNameFilterDescription(QueryFilterOperator op, string name)
            : base(ElementProperties.CVD_CONTAINER_AD_GROUP_NAME, op, name){}
    }

    public class CvdContainerAdOrganizationalUnitNameFilterDescription : StringFilterDescription
    {
        /// <summary>
        /// Binds CVD_CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME; the name is stored unchanged.
        /// </summary>
        public CvdContainerAdOrganizationalUnitNameFilterDescription(QueryFilterOperator op, string name)
            : base(ElementProperties.CVD_CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME, op, name){}
    }

    public class CvdContainerAdDomainNameFilterDescription : StringFilterDescription
    {
        /// <summary>
        /// Binds CVD_CONTAINER_AD_DOMAIN_NAME; the name is stored unchanged.
        /// </summary>
        public CvdContainerAdDomainNameFilterDescription(QueryFilterOperator op, string name)
            : base(ElementProperties.CVD_CONTAINER_AD_DOMAIN_NAME, op, name){}
    }
 
    #endregion
}
