using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.BiMatcher
{
    /// <summary>
    /// Represents a condition that should be checked in order to determine the compatibility of
    /// a shelf container and a cvd
    /// </summary>
    public interface ICondition
    {
        /// <summary>
        /// Given a cvd information and a container information,
        /// determines if the container and the cvd are compatible 
        /// according to all the conditions imposed by an implementation of this interface
        /// </summary>
        /// <param name="migrationOperation">migration operation type</param>
        /// <param name="cvd">Information about the CVD to check</param>
        /// <param name="container">Information about the container to check</param>
        /// <param name="cc">characteristics of the container to check</param>
        bool IsConditionMet(MigrationOperation migrationOperation, ManagementCvdInfo cvd, ContainerInfo container, ContainerCharacteristics cc);
    }
}
