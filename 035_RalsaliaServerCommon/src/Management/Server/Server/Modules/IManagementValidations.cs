/*
 * Contract for running precondition checks on management objects and reporting failures under a
 * server event major code. The generic Validate and Report methods take objects plus a function
 * that returns ManagementValidationsResult. The named methods are such functions for CVDs,
 * devices, tasks, volumes and more, so callers pair them, as in Validate(pvd,
 * ValidateCvdIsNotArchive, majorCode). Single-object Validate returns nothing, while the list
 * forms return a list of the input type.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IManagementValidations
    {
        /// <summary>
        /// Single-object overloads apply validationFunc to t, with any extra T2 and T3 arguments
        /// passed after the function, and return nothing.
        /// </summary>
        void Validate<T>(T t, Func<T, ManagementValidationsResult> validationFunc, ServerEventMajorCode majorCode);
        void Validate<T1, T2>(T1 t1, Func<T1, T2, ManagementValidationsResult> validationFunc, T2 t2, ServerEventMajorCode majorCode);
        void Validate<T1, T2, T3>(T1 t1, Func<T1, T2, T3, ManagementValidationsResult> validationFunc, T2 t2, T3 t3, ServerEventMajorCode majorCode);

        /// <summary>
        /// fullListSize is a count separate from objects, so it need not equal objects.Count. These
        /// overloads return a list of the input type.
        /// </summary>
        IList<T> Validate<T>(IList<T> objects, Func<T, ManagementValidationsResult> validationFunc, int fullListSize, ServerEventMajorCode majorCode);
        IList<T1> Validate<T1, T2>(IList<T1> objects, Func<T1, T2, ManagementValidationsResult> validationFunc, T2 t2, int fullListSize, ServerEventMajorCode majorCode);

        /// <summary>
        /// Report overloads mirror the list Validate overloads without fullListSize and also return
        /// a list of the input type.
        /// </summary>
        IList<T> Report<T>(IList<T> objects, Func<T, ManagementValidationsResult> validationFunc, ServerEventMajorCode majorCode);
        IList<T1> Report<T1, T2>(IList<T1> objects, Func<T1, T2, ManagementValidationsResult> validationFunc, T2 t2, ServerEventMajorCode majorCode);

        /// <summary>
        /// Most CVD checks below take one Pvd and fit Func&lt;Pvd, ManagementValidationsResult&gt;.
        /// ValidateCvdOfType and ValidateCvdIsNotInTheSameVolume also need a bool or a volume id,
        /// so they fit the two-argument overloads.
        /// </summary>
        ManagementValidationsResult ValidateCvdIsNotPendingRemoval(Pvd pvd);
        ManagementValidationsResult ValidateCvdOfType(Pvd pvd, bool isReference);
        ManagementValidationsResult ValidateCvdWithoutAutoSuspendedContainer(Pvd pvd);
        ManagementValidationsResult ValidateCvdsWithPendingBaseImage(Pvd pvd);
        ManagementValidationsResult ValidateCvdsWithoutPendingBaseImage(Pvd pvd);
        ManagementValidationsResult ValidateCvdsDoesNotHaveRestoreInProgress(Pvd pvd);
        ManagementValidationsResult ValidateCvdsDoesNotHaveRestoreUserDataInProgress(Pvd pvd);
        ManagementValidationsResult ValidateCvdMachineVersionIsNotEqualsToDefault(Pvd pvd);
        ManagementValidationsResult ValidateCvdWithoutActualBaseOrAppLayer(Pvd pvd);
        ManagementValidationsResult ValidateCvdIsNotInTheSameVolume(Pvd pvd, int volId);
        ManagementValidationsResult ValidateCvdIsNotArchive(Pvd pvd);
        ManagementValidationsResult ValidateCvdVolumeIsActive(Pvd pvd);

        /// <summary>
        /// Device checks take one Container and match the single-argument overloads.
        /// </summary>
        ManagementValidationsResult ValidateDeviceIsPending(Container container);
        ManagementValidationsResult ValidateDeviceIsNotSuspended(Container container);
        ManagementValidationsResult ValidateDeviceIsNotAutoSuspended(Container container);
        ManagementValidationsResult ValidateDeviceIsRejected(Container container);
        ManagementValidationsResult ValidateDeviceIsNotRejected(Container container);
        ManagementValidationsResult ValidateDeviceIsVirtualMachine(Container container);
        ManagementValidationsResult ValidateDeviceHasPartialIdentifier(Container container);

        ManagementValidationsResult ValidateBiRulesDetailsStatusIsNotDefault(BiRulesDetails biRulesDetails);

        /// <summary>
        /// Takes the task types to look for and an NHibernate ISession, which fits the
        /// three-argument single-object Validate overload with T2 as WorkTasks[] and T3 as
        /// ISession.
        /// </summary>
        ManagementValidationsResult ValidateCvdDoesNotHaveTasksInProgress(Pvd cvd, WorkTasks[] taskTypes, ISession session);
        ManagementValidationsResult ValidateTaskIsCancelable(Task task);
        ManagementValidationsResult ValidateTaskIsPauseable(Task task);
        /// <summary>
        /// These two lack the Validate prefix but return the same result type, so they plug into
        /// the same overloads. MoveServiceFilesTaskDoesNotExist takes a whole list of work queue
        /// entities.
        /// </summary>
        ManagementValidationsResult AssingmentNotInFinalState(Assignment assignment);
        ManagementValidationsResult MoveServiceFilesTaskDoesNotExist(IList<WorkQueueEntity> taskList);

        /// <summary>
        /// Takes the allowed flag as a second argument, which fits the two-argument overloads.
        /// </summary>
        ManagementValidationsResult ValidateWebAccessAllowed(Pvd pvd, bool isAllowed);
        ManagementValidationsResult ValidateVolumeNotBeingRemoved(Volume volume);
        ManagementValidationsResult ValidateVolumeNotBeingForceRemoved(Volume volume);
        /// <summary>
        /// Takes the user and password as two strings, which fits Validate&lt;T1, T2&gt;.
        /// </summary>
        ManagementValidationsResult ValidateDomainJoinCredentials(string user, string password);
        /// <summary>
        /// Takes the USMT store to query rather than a CVD or device.
        /// </summary>
        ManagementValidationsResult NotCurrentlyImportingUsmt(IUsmtStore usmtStore);
        ManagementValidationsResult ValidateReferenceIsSupportedOnThisOs(Container container);
        ManagementValidationsResult ValidateCentralizationIsSupportedOnThisOs(Container container);
        ManagementValidationsResult ValidateCvdDoesNotHaveProvisioningInProgress(Pvd cvd);
        ManagementValidationsResult ValidateCvdIsNotImageManagementOnly(Pvd cvd);
        ManagementValidationsResult ValidateMCleanupCvdsWithoutActualBaseImage(Pvd cvd);
    }
}
