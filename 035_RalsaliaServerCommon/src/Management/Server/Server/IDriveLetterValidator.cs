using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// Every Validate method signals success with null, so a caller collecting problems must skip
    /// null results rather than add them. GetOnlyBackedUpDrives receives the backed-up drive names
    /// as one string rather than a list.
    /// </summary>
    public interface IDriveLetterValidator
    {
        /// <summary>
        /// This method check that the container's backed up drive are contained inside the BI's drives 
        /// </summary>
        /// <param name="baseImage">Base image</param>
        /// <param name="baseImageMachineInventory">Machine inventory of the base image</param>
        /// <param name="characteristics">New container's characteristics</param>
        /// <returns>null if the validation pass or else a ValidationProblem so the user will know what is the problem</returns>
        ValidationProblem ValidateByContainerDrives(BaseImage baseImage,
                                                    MachineInventory baseImageMachineInventory,
                                                    ContainerCharacteristics characteristics);

        /// <summary>
        /// This method check that the container's system drives are contained inside the BI's system drives 
        /// </summary>
        /// <param name="baseImage">Base image that should contain all the system drives</param>
        /// <param name="baseImageMachineInventory">Machine inventory of the base image</param>
        /// <param name="characteristics">New container's system drives</param>
        /// <returns>null if the validation pass or else a ValidationProblem so the user will know what is the problem</returns>
        ValidationProblem ValidateByBiSystemDrives(BaseImage baseImage, MachineInventory baseImageMachineInventory,
                                                   ContainerCharacteristics characteristics);

        /// <summary>
        /// This method check that the container's backed up drive are contained inside the BI's drives and also include its system drives (aka operating system drives)
        /// </summary>
        /// <param name="baseImage">Base image that should contain all the drives</param>
        /// <param name="baseImageMachineInventory">Machine inventory of the base image</param>
        /// <param name="containerCharacteristics">New container's drives</param>
        /// <returns>null if the validation pass or else a ValidationProblem so the user will know what is the problem</returns>
        ValidationProblem ValidateByBiDrives(BaseImage baseImage, MachineInventory baseImageMachineInventory,
                                             ContainerCharacteristics containerCharacteristics);

        /// <summary>
        /// This method check that the cvd's backed up drive are contained inside the container's backed up drives and also include its system drives (aka operating system drives)
        /// </summary>
        /// <param name="cvd">Cvd</param>
        /// <param name="cvdMachineInventory">Machine inventory of the cvd</param>
        /// <param name="containerCharacteristics">container, which is going to assign the cvd, characteristics</param>
        /// <returns>null if the validation pass or else a ValidationProblem so the user will know what is the problem</returns>
        ValidationProblem ValidateByCvdDrives(Pvd cvd, MachineInventory cvdMachineInventory, ContainerCharacteristics containerCharacteristics);

        /// <summary>
        /// This method get all the containers drives that are backed up by the BI.
        /// </summary>
        /// <param name="backedupDriveNames">A string that contain the names of all the drives that are backed up by the BI</param>
        /// <param name="allDrives">The containers drives</param>
        /// <returns> an array of all the drives that are backed up by the BI</returns>
        DriveInformation[] GetOnlyBackedUpDrives(string backedupDriveNames, DriveInformation[] allDrives);
    }
}
