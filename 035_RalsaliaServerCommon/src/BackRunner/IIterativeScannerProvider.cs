using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Scanners;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// The scanners that move CVD files on the volumes, for the tasks that move and remove CVDs.
    /// The serialized id is the task's, part of the temporary paths those scanners use.
    /// </summary>
    public interface IIterativeScannerProvider
    {
        /// <summary>
        /// Removes the CVD's files, or with temporaryStorage those of its temporary copy.
        /// </summary>
        IIterativeScanner CreateCvdRemover(Volume volume, PvdId cvdId, ITaskBound taskBound, bool temporaryStorage, long serializedId);

        /// <summary>
        /// Copies the CVD's files from one volume to the other; a file that cannot be copied is
        /// reported to onError.
        /// </summary>
        IIterativeScanner CreateCvdCloner(Volume sourceVolume, Volume targetVolume, PvdId cvdId, bool isReference, ITaskBound taskBound, long serializedId, Action onError);

        /// <summary>
        /// Moves a tree to another path of the same volume.
        /// </summary>
        IIterativeScanner CreateOnVolumeMover(Volume volume, ITaskBound taskBound, string sourcePath, string targetPath);
    }
}
