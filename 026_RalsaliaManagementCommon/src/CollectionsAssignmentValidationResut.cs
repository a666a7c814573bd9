/*
 * Pairs a list of assignment validation results with the Cvds that passed validation; both lists
 * start null until assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class CollectionsAssignmentValidationResut
    {
        [DataMember]
        public IList<AssignmentCompatibilityValidationResult> ValidationResults { get; set; }

        [DataMember]
        public IList<MiniCvdInfo> CvdsPassedValidation { get; set; }
    }
}
