/*
 * Provides HTTP POST endpoints for moving a device onto a CVD: OS-compatibility queries, rebase
 * validation and rebase execution. The request classes declared outside the namespace carry the
 * device and CVD ids, domain info and layer choices. Each rebase action logs the request, passes
 * its DomainInfo to WebScrambler.ScrambleCredentails, then calls a fresh proxy from webEnvObj.
 * Execution actions get back a TaskInfo, and TaskInfoPoolingWrap re-fetches it once per second
 * until it reports Done, stops being found, or the configured wait runs out. OS answers come from
 * webEnvObj.OsFlowUtil, under OsFlow.Migration or the three restore flows.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Web.Common;
using Web.Management.Core.Utils;

/// <summary>
/// Rebase input: target device, CVD, domain info, base layer, and app layers to add or remove;
/// Reference picks the reference-CVD assignment path in Rebase.
/// </summary>
public class RebaseRequest
{
	public long CvdId { get; set; }
	public long DeviceId { get; set; }
	public DomainInfo DomainInfo { get; set; }
	public ImageIdentifier BaseLayer { get; set; }
	public List<ImageIdentifier> AddedAppLayers { get; set; }
	public List<ImageIdentifier> RemovedAppLayers { get; set; }
	public bool Reference { get; set; }

	public override string ToString()
	{
		// The added and removed layer lists are left out of the logged text.
		return string.Format("<Pvd={0}, DeviceId={1}, DomainInfo={2}, BaseLayer={3}, Reference={4}>",CvdId,DeviceId,DomainInfo,BaseLayer,Reference);
	}
}

/// <summary>
/// Rebase input without layer choices, used by the BiLess validate and execute actions.
/// </summary>
public class BiLessRebase
{
	public long CvdId { get; set; }
	public long DeviceId { get; set; }
	public DomainInfo DomainInfo { get; set; }
	public bool Reference { get; set; }

	public override string ToString()
	{
		return string.Format("<Pvd={0}, DeviceId={1}, DomainInfo={2}, Reference={3}>", CvdId, DeviceId, DomainInfo, Reference);
	}
}

/// <summary>
/// Device and CVD OS versions; CvdToDevice picks which side FetchDevicesAssignableOsesFilter
/// filters on.
/// </summary>
public class OsFlowRequest
{
	public OSVersion DeviceOs { get; set; }
	public OSVersion CvdOs { get; set; }
	public bool CvdToDevice { get; set; }

	public override string ToString()
	{
		// CvdToDevice is not included in the logged text.
		return string.Format("<Device OS={0}, CVD OS={1}>",DeviceOs, CvdOs);
	}
}

/// <summary>
/// Three flags saying which restore flows are allowed for one device/CVD OS pair.
/// </summary>
public class HardwareMigrationOsFlowRespone
{
	public bool RestoreFullEnabled { get; set; }
	public bool RestoreApplicationAndSettingsEnabled { get; set; }
	public bool RestoreUserDataEnabled { get; set; }
}

namespace Web.Management.Controllers
{
	public class HardwareMigrationWizardController : BaseApiController

	{
		/// <summary>
		/// Each flag is a separate OsFlowUtil.IsAllowed check on the same DeviceOs/CvdOs pair, one
		/// per restore flow.
		/// </summary>
		[HttpPost]
		public HardwareMigrationOsFlowRespone FetchOsFlowOptions(OsFlowRequest osFlowRequest)
		{
			logger.TraceFormat("Fetch OS flow: {0}", osFlowRequest);

			var response = new HardwareMigrationOsFlowRespone
			{
				RestoreFullEnabled = webEnvObj.OsFlowUtil.IsAllowed(OsFlow.RestoreFull, osFlowRequest.DeviceOs, osFlowRequest.CvdOs),
				RestoreApplicationAndSettingsEnabled = webEnvObj.OsFlowUtil.IsAllowed(OsFlow.RestoreApplicationAndSettings, osFlowRequest.DeviceOs, osFlowRequest.CvdOs),
				RestoreUserDataEnabled = webEnvObj.OsFlowUtil.IsAllowed(OsFlow.RestoreUserData, osFlowRequest.DeviceOs, osFlowRequest.CvdOs),
			};

			return response;
		}

		/// <summary>
		/// Builds an OR filter over the OS versions that are compatible under OsFlow.Migration.
		/// </summary>
		[HttpPost]
		public FilterExpression FetchDevicesAssignableOsesFilter(OsFlowRequest osFlowRequest)
		{
			logger.TraceFormat("Fetch OS flow: {0}", osFlowRequest);

			FilterExpression returnValue;
			// When false, this starts from the device's OS and filters CVDs on CVD_OS_VERSION;
			// otherwise it starts from the CVD's OS and filters devices on CONTAINER_OS_VERSION.
			if (osFlowRequest.CvdToDevice == false)
			{
				var allowedCvdOs = webEnvObj.OsFlowUtil.GetAllowedAppliedOsForDevice(OsFlow.Migration, osFlowRequest.DeviceOs);
				returnValue = FilterUtils.FilterOrExpression(ElementProperties.CVD_OS_VERSION, allowedCvdOs);
			}
			else
			{
				var allowedDeviceOses = webEnvObj.OsFlowUtil.GetAllowedDevicesForAppliedOs(OsFlow.Migration, osFlowRequest.CvdOs);
				returnValue = FilterUtils.FilterOrExpression(ElementProperties.CONTAINER_OS_VERSION, allowedDeviceOses);
			}
			return returnValue;
		}

		/// <summary>
		/// Asks the server to validate a rebase without running it; unlike Rebase, null layer lists
		/// are passed through unchanged.
		/// </summary>
		[HttpPost]
		public ValidationResult ValidateRebase(RebaseRequest rebaseRequest)
		{
			logger.TraceFormat("ValidateRebase: {0}", rebaseRequest);
			
			// DomainInfo goes through this step before it is handed to the proxy, as in every
			// rebase action here.
			WebScrambler.ScrambleCredentails(rebaseRequest.DomainInfo, webEnvObj);

			var returnedValidateResult = webEnvObj.CreateProxy().ValidateRebase(new ContainerId(rebaseRequest.DeviceId),
																				 new PvdId(rebaseRequest.CvdId),
																				 rebaseRequest.BaseLayer,
																				 rebaseRequest.AddedAppLayers,
																				 rebaseRequest.RemovedAppLayers,
																				 rebaseRequest.DomainInfo);
			return returnedValidateResult;
		}

		/// <summary>
		/// Validates a rebase with no layer choices; only device, CVD and domain info are sent.
		/// </summary>
		[HttpPost]
		public ValidationResult ValidateBiLessRebase(BiLessRebase rebaseRequest)
		{
			logger.TraceFormat("ValidateBiLessRebase: {0}", rebaseRequest);

			WebScrambler.ScrambleCredentails(rebaseRequest.DomainInfo, webEnvObj);

			var returnedValidateResult = webEnvObj.CreateProxy().ValidateBiLessRebase(new ContainerId(rebaseRequest.DeviceId),
																				 new PvdId(rebaseRequest.CvdId),
																				 rebaseRequest.DomainInfo);
			return returnedValidateResult;
		}

		/// <summary>
		/// Same inputs as ValidateBiLessRebase, but sent through the proxy's UOnly variant.
		/// </summary>
		[HttpPost]
		public ValidationResult ValidateBiLessRebaseUserOnly(BiLessRebase rebaseRequest)
		{
			logger.TraceFormat("ValidateBiLessRebaseUOnly: {0}", rebaseRequest);

			WebScrambler.ScrambleCredentails(rebaseRequest.DomainInfo, webEnvObj);

			var returnedValidateResult = webEnvObj.CreateProxy().ValidateBiLessRebaseUOnly(new ContainerId(rebaseRequest.DeviceId),
																				 new PvdId(rebaseRequest.CvdId),
																				 rebaseRequest.DomainInfo);
			return returnedValidateResult;
		}

		/// <summary>
		/// Runs the rebase and returns its task state after the short wait in TaskInfoPoolingWrap.
		/// </summary>
		[HttpPost]
		public TaskInfo Rebase(RebaseRequest rebaseRequest)
		{
			logger.DebugFormat("ValidateRebase: {0}", rebaseRequest);

			WebScrambler.ScrambleCredentails(rebaseRequest.DomainInfo, webEnvObj);

			// Null layer lists become empty lists, so both assignment calls always receive a list.
			var addedAppLayers = rebaseRequest.AddedAppLayers ?? new List<ImageIdentifier>();
			var removedAppLayers = rebaseRequest.RemovedAppLayers ?? new List<ImageIdentifier>();

			TaskInfo returnValue;

			// Reference chooses the reference-CVD assignment; both paths send uOnly false and
			// allowDecrypted true.
			if (rebaseRequest.Reference)
			{
				returnValue = webEnvObj.CreateProxy().AssignContainerToAnExistingReferenceCvd(new ContainerId(rebaseRequest.DeviceId),
														new PvdId(rebaseRequest.CvdId),
														rebaseRequest.BaseLayer,
														addedAppLayers,
														removedAppLayers,
														rebaseRequest.DomainInfo,
														uOnly: false,
														allowDecrypted: true);

			}
			else
			{
				returnValue = webEnvObj.CreateProxy().AssignContainerToAnExistingCvd(new ContainerId(rebaseRequest.DeviceId),
														new PvdId(rebaseRequest.CvdId),
														rebaseRequest.BaseLayer,
														addedAppLayers,
														removedAppLayers,
														rebaseRequest.DomainInfo,
														uOnly: false,
														allowDecrypted: true);
			}
			return TaskInfoPoolingWrap(returnValue);
		}

		/// <summary>
		/// Runs the BiLess rebase; the Reference flag is not used here.
		/// </summary>
		[HttpPost]
		public TaskInfo BiLessRebase(BiLessRebase rebaseRequest)
		{
			logger.DebugFormat("ValidateBiLessRebase: {0}", rebaseRequest);

			WebScrambler.ScrambleCredentails(rebaseRequest.DomainInfo, webEnvObj);

			var returnValue = webEnvObj.CreateProxy().BiLessRebase(new ContainerId(rebaseRequest.DeviceId),
												new PvdId(rebaseRequest.CvdId),
												rebaseRequest.DomainInfo);

			return TaskInfoPoolingWrap(returnValue);
		}

		/// <summary>
		/// User-only rebase through the same assignment calls as Rebase, with no base layer, empty
		/// layer lists and uOnly true; Reference again picks the reference-CVD call.
		/// </summary>
		[HttpPost]
		public TaskInfo BiLessRebaseUserOnly(BiLessRebase rebaseRequest)
		{
			logger.DebugFormat("ValidateRebase: {0}", rebaseRequest);

			WebScrambler.ScrambleCredentails(rebaseRequest.DomainInfo, webEnvObj);

			TaskInfo returnValue;
			if (rebaseRequest.Reference)
			{
				returnValue = webEnvObj.CreateProxy().AssignContainerToAnExistingReferenceCvd(new ContainerId(rebaseRequest.DeviceId),
												new PvdId(rebaseRequest.CvdId),
												null,
												new List<ImageIdentifier>(),
												new List<ImageIdentifier>(),
												rebaseRequest.DomainInfo,
												uOnly: true,
												allowDecrypted: true);

			}
			else
			{
				returnValue = webEnvObj.CreateProxy().AssignContainerToAnExistingCvd(new ContainerId(rebaseRequest.DeviceId),
												new PvdId(rebaseRequest.CvdId),
												null,
												new List<ImageIdentifier>(),
												new List<ImageIdentifier>(),
												rebaseRequest.DomainInfo,
												uOnly: true,
												allowDecrypted: true);
			}
			return TaskInfoPoolingWrap(returnValue);
		}

		/// <summary>
		/// Polls the task by id so the caller gets a finished state when the task completes
		/// quickly, or else the latest state seen.
		/// </summary>
		private TaskInfo TaskInfoPoolingWrap(TaskInfo returnedTaskInfo)
		{
			var returnValue = returnedTaskInfo;
			var wait = 7;
			// The config value, default 7, is parsed into wait; if parsing fails, int.TryParse
			// sets wait to 0 and no polling happens.
			int.TryParse(webEnvObj.WebConfigSettingsService.GetManagementConfigParam("WaitForTaskDoneSeconds", wait), out wait);
			// Post-decrement runs the body wait times: with 7 there are seven rounds, logging 7
			// down to 1 seconds left, for at most about seven seconds of sleeps.
			while (wait-- > 0)
			{
				logger.TraceFormat("pooling, {0} seconds left", wait + 1);
				IList<TaskInfo> listOfTaskInfo = webEnvObj.CreateProxy().GetTasks(new List<TaskId> { returnedTaskInfo.TaskId });
				// Any count other than exactly one ends polling and returns the last state seen,
				// which may still be the original TaskInfo.
				if (listOfTaskInfo.Count != 1)
				{
					return returnValue;
				}
				returnValue = listOfTaskInfo[0];
				if (returnValue.StatusCode == TaskStatusCode.Done)
				{
					logger.TraceFormat("Task ended successfully. info: {0}", returnValue);
					return returnValue;
				}
				// A one-second pause per round keeps the loop count equal to the
				// WaitForTaskDoneSeconds value.
				System.Threading.Thread.Sleep(1000);
			}
			// Running out of time is not an error; the caller gets the latest non-Done state.
			logger.TraceFormat("Task not ended info: {0}", returnValue);
			return returnValue;
		}
	}
}
