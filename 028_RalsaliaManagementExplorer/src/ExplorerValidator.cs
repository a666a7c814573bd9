/*
 * Decides whether a user may browse a CVD and returns what the explorer needs to do so. After a
 * config check, one read-committed storage query loads the CVD and runs a fixed chain of
 * validations that throw FaultException with the caller's major code. For non-admin users it then
 * finds their profile on the CVD and deserializes it.
 */
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.Explorer.Sessions;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.UserProfiles;

namespace Ralsalia.Management.Explorer
{
	public partial class ExplorerValidator : IExplorerValidator
	{
		private readonly IStorage storage;
		private readonly IManagementStorageOperations managementStorageOperations;
		private readonly ISimpleValidations validations;
		private static readonly ILogger logger = LogFactory.GetLogger(typeof (ExplorerValidator));

		public ExplorerValidator(IStorage storage, IManagementStorageOperations managementStorageOperations, ISimpleValidations validations)
		{
			this.storage = storage;
			this.managementStorageOperations = managementStorageOperations;
			this.validations = validations;
		}

		public CvdAccessInfo ValidateCvdIsWebAccessible(User user, PvdId pvdId, CvdAccessType accessType, ServerEventMajorCode failureCode)
		{
			// Admins bypass the global switch; everyone else fails unless config key
			// enableWebAccess is true, and it defaults to false.
			if (!user.AdminMode && !ConfigEnvironment.GetConfigBool("enableWebAccess", false))
			{
				throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(failureCode, ServerEventMinorCode.ExplorerWebAccessNotEnabled, null));
			}

			return
				storage.RunQuery(session =>
				{
					// Loads the CVD with its containers, volumes and objects; an empty result is
					// reported as ElementNotFound with the id as text.
					IList<Pvd> cvds = managementStorageOperations.GetCvdsWithContainersAndVolumesAndObjects(session, new List<PvdId> {pvdId});
					if (cvds.Count == 0)
					{
						throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(failureCode, ServerEventMinorCode.ElementNotFound, pvdId.ToString()));
					}
					Pvd cvd = cvds[0];
					logger.TraceFormat("Validating: cvd-id={0} exists", pvdId);
					validations.ValidateCvdsExists(new List<PvdId> { pvdId }, cvds, failureCode);

					// The per-CVD web access flag is checked only for non-admins, mirroring the
					// global switch above.
					if (!user.AdminMode)
					{
						logger.Trace("Validating: CVD web access is allowed");
						validations.ValidateCvdAllowsWebAccess(cvd, failureCode);
					}

					logger.Trace("Validating: cvd is not reference CVD");
					validations.ValidateCvdIsNotReference(cvd, failureCode);

					logger.Trace("Validating: cvd is not for Layer Management only");
					validations.ValidateCvdIsNotForImageManagementOnly(cvds, 1, failureCode);

					logger.Trace("Validating: cvd is after Centralized Endpoint");
					validations.ValidateCvdsMachineVersionIsNotEqualsToDefault(cvds, 1, failureCode);
					
					logger.Trace("Validating: no move/remove tasks are on-going on CVD");
					validations.CvdDoesNotHaveTasksInProgress(session, cvd, GetAllCvdRelatedTasks(), failureCode);

					// Admins get a null SID and profile; PathTranslatorFactory treats a null
					// UserSid as the admin case.
					if (user.AdminMode)
					{
						return new CvdAccessInfo(cvd, null, null);
					}

					logger.Trace("Validating: user has profile on this CVD");
					CvdUserProfile userProfile = Find(cvd.Users, user, failureCode);
					// Also rejects a profile record with an empty ProfileInfo string, since there
					// is nothing to deserialize.
					if (userProfile == null || string.IsNullOrEmpty(userProfile.ProfileInfo))
					{
						throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(failureCode, ServerEventMinorCode.ExplorerAccessDeniedNoProfile, pvdId.ToString()));
					}
					UserProfileInfo profileInfo = UserProfileInfoDeserializer.Deserialize(userProfile.ProfileInfo);
					// File access needs only this CVD, so the single-CVD constructor is used;
					// other access types also load the user's list of CVDs.
					if (accessType == CvdAccessType.File)
					{
						return new CvdAccessInfo(cvd, userProfile.LocalSid, profileInfo);
					}
					IList<Pvd> allCvds = managementStorageOperations.GetUserCvds(session, user.Sid, 5);
					return new CvdAccessInfo(cvd, userProfile.LocalSid, profileInfo, allCvds);
				}, IsolationLevel.ReadCommitted);
		}

		/// <summary>
		/// Matches the current user by ActivationSid when it is set, otherwise by LocalSid. Returns
		/// the first match and throws UserNotFound with the user's name when none matches.
		/// </summary>
		private static CvdUserProfile Find(ICollection<CvdUserProfile> users, User currentUser, ServerEventMajorCode failureCode)
		{
			foreach (var user in users)
			{
				string actualSid = !string.IsNullOrEmpty(user.ActivationSid) ? user.ActivationSid : user.LocalSid;
				if (actualSid == currentUser.Sid)
				{
					return user;
				}
			}
			throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(failureCode, ServerEventMinorCode.UserNotFound, currentUser.Name));
		}
	}
}
