using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Drivers
{
    /// <summary>
    /// Every method returns a map between OS versions, but the key direction differs.
    /// GetOsManipulationMap maps the outcome OS to the source OS, while the universal map goes from
    /// the driver OS to the actual OS. Check each method's doc before looking up a key. Since a
    /// dictionary holds each key once, only one mapped version can exist per OS key. The
    /// pending-base-image overloads take either the container list with a base layer, or only the
    /// disk. The container list must contain exactly one source container and at least one target
    /// container.
    /// </summary>
    public interface IOsManipulationMapUtil
    {
        /// <summary>
        /// Determines the source and target os for the os manipulation drivers
        /// </summary>
        /// <param name="currentOsVersion">Current image os version</param>
        /// <param name="outcomeOsVersion">The os we want to be</param>
        /// <returns>A map from the outcome os version to the source os version</returns>
        IDictionary<OSVersion, OSVersion> GetOsManipulationMap(OSVersion currentOsVersion,
                                                               OSVersion outcomeOsVersion);

        /// <summary>
        /// Gets the appropriate map based on the specific knowledge of the data model
        /// </summary>
        /// <param name="device">The container related to the request</param>
        /// <param name="cvd">The cvd related to the request. In the case of rvm, ignore it</param>
        /// <param name="baseImage">The biParam is used in two cases depending on the context:
        /// 1. It is used to get a bi version mapping if a task is pending a bi version that has not yet been
        ///    assigned on the related machine/CVD.
        ///    In that case, the biParam should be the pending bi from the tasksBag
        ///    (as retrieved from containers.PendingBaseLayerId). </param>
        /// 2. It is used to get a bi version in the cases that the device doesn't have a policy attached, a CVD or
        ///    if the device data have not been updated - through a sync.
        ///    In that case, the biParam should be the latest bi (as retrieved from the slots).
        ///    This is used to get the bi where we want to resolve the OS version from because we have no
        ///    information about the os version of the machine (either the machine is new, or we don't have the updated info).
        /// </param>
        /// <returns>a mapping between the driver os version to the actual os version based on the current data model</returns>
        IDictionary<OSVersion, OSVersion> GetUniversalOsManipulationMap(Container device,
                                                                           Pvd cvd,
                                                                           BaseImage baseImage);

        /// <summary>
        /// Gets the reverse os manipulation map according to the current data model
        /// </summary>
        /// <param name="device">The container related to the request</param>
        /// <param name="cvd">The cvd related to the request. In the case of rvm, ignore it</param>
        /// <param name="baseImage">The biParam is used in two cases depending on the context:
        /// 1. It is used to get a bi version mapping if a task is pending a bi version that has not yet been
        ///    assigned on the related machine/CVD.
        ///    In that case, the biParam should be the pending bi from the tasksBag
        ///    (as retrieved from containers.PendingBaseLayerId). </param>
        /// 2. It is used to get a bi version in the cases the device doesn't have a policy attached, a CVD or
        ///    if the device data haven't been updated - through a sync.
        ///    In that case, the biParam should be the latest bi (as retrieved from the slots).
        ///    This is used to get the bi where we want to resolve the OS version from because we have no
        ///    information about the os version of the machine (either the machine is new, or we don't have the updated info).
        /// </param>
        /// <returns>a reverse os manipulation map according to the current data model</returns>
        IDictionary<OSVersion, OSVersion> GetReverseOsManipulationMap(Container device,
                                                                           Pvd cvd,
                                                                           BaseImage baseImage);

        /// <summary>
        /// Gets an appropriate os manipulation map for machines with a pending bi version
        /// 
        /// The container list should include exactly one source container and at least one target container 
        /// </summary>
        /// <param name="containers">The device/policy list</param>
        /// <param name="baseLayer">The object id bag of the pending bi related to the pending tasks of this machine</param>
        /// <returns></returns>
        IDictionary<OSVersion, OSVersion> GetOsManipulationPendingBiMap(
            IEnumerable<Container> containers,
            BaseImage baseLayer);

        /// <summary>
        /// Gets an appropriate os manipulation map for machines with a pending bi version
        /// </summary>
        /// <param name="cvd">The tasks for this machine</param>
        /// <returns></returns>
        IDictionary<OSVersion, OSVersion> GetOsManipulationPendingBiMap(Pvd cvd);
    }
}
