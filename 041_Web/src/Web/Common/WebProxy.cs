/*
 * Gives the web layer one object through which it calls the management server's admin API under
 * the identity of the signed-in user. Most public methods follow the same pattern: GetApiProxy
 * impersonates the user held in the session token and builds a loader, the method makes one or a
 * few calls on it, and disposing the loader at the end of the using block ends the impersonation.
 * The only state that calls share is that token, so calls need no set order and no call depends on
 * an earlier one. A handful of methods also work locally: one builds a search filter from free
 * text, one parses a version string, some convert result types, and others pick the first item of
 * a batch lookup. CeipRecord does its work on a background thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.Filter;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Management.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Management.ReportCommon;

namespace Web.Common
{
	/// <summary>
	/// Implements IWebProxy with no caching or pooling. A loader lives only for the length of one
	/// method call, or for one loop pass in the methods that loop over ids.
	/// </summary>
	public class WebProxy : IWebProxy
	{
		/// <summary>
		/// This is the one identity every loader from GetApiProxy impersonates, and it is set only
		/// in the constructor.
		/// </summary>
		private readonly SessionToken _token;

		/// <summary>
		/// Nothing about the token is checked here. It is first used when a method calls
		/// GetApiProxy.
		/// </summary>
		public WebProxy(SessionToken token)
		{
			_token = token;
		}

		/// <summary>
		/// Impersonation runs before the loader is built, so the loader is created and used under
		/// the signed-in user's identity. Swapping these lines would build the loader under
		/// whatever identity the thread held before.
		/// </summary>
		public IAdminApiLoader GetApiProxy()
		{
			// Disposing the loader reverts the impersonation, as does a failure to build it.
			var impersonator = new UserImpersonator(_token);
			// Everything from this call until the caller's using block ends runs as the token's
			// user on this thread. That includes the caller's own code inside the block, such as
			// the Sum lambda in GetCvdCount or the converter calls in GetConfigParam.
			impersonator.Impersonate();
			// Only building the loader is guarded. Once the constructor returns, the caller owns
			// the loader and must dispose it through IDisposable, as every using block in this
			// class does.
			try
			{
				// The loader takes ownership of the impersonator, so this method keeps no
				// reference to it after returning.
				return new ImpersonatedApiLoader(impersonator);
			}
			catch
			{
				// Reached only when the ImpersonatedApiLoader constructor, or the base constructor
				// it runs, throws. No loader exists yet to do the clean-up.
				impersonator.Dispose();
				// A bare throw rethrows the same exception object with its original stack trace,
				// so callers see the constructor's failure and not one raised here.
				throw;
			}
		}

		/// <summary>
		/// A loader whose disposal, after closing its channel, ends the impersonation it was built under.
		/// </summary>
		private class ImpersonatedApiLoader : AdminApiLoader, IDisposable
		{
			/// <summary>
			/// Owned by this loader alone and released only in the explicit IDisposable.Dispose
			/// below.
			/// </summary>
			private readonly UserImpersonator _impersonator;

			/// <summary>
			/// No arguments are passed to the base, so AdminApiLoader's parameterless constructor
			/// runs. It runs on a thread that is already impersonating, because GetApiProxy calls
			/// Impersonate before it gets here.
			/// </summary>
			public ImpersonatedApiLoader(UserImpersonator impersonator)
			{
				_impersonator = impersonator;
			}

			/// <summary>
			/// Listing IDisposable again on this class re-implements the interface. Calls made
			/// through IDisposable, which are the calls every using block here makes, therefore
			/// land in this method. A direct call to the public Dispose on a variable typed as this
			/// class or as AdminApiLoader would reach only the base clean-up.
			/// </summary>
			void IDisposable.Dispose()
			{
				// Inside an explicit implementation, the simple name Dispose binds to the
				// inherited public method and not to this one, so there is no recursion. The base
				// clean-up runs first, while the identity that built the loader is still in
				// effect.
				Dispose();
				// Releasing the impersonator is the last step, so no part of the loader's own
				// clean-up runs after the identity changes.
				_impersonator.Dispose();
			}
		}

		/// <summary>
		/// Like most methods below, this one builds a fresh loader for a single server call. The
		/// loader is disposed when the using block exits, whether the call returns or throws, so an
		/// exception from the server reaches the caller only after impersonation has ended.
		/// </summary>
		public DashBoardInfo GetDashboardData()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.DashboardStats();
			}
		}

		/// <summary>
		/// Passes the group name unchanged and returns the server's dictionary as it comes back. No
		/// defaults are merged in here.
		/// </summary>
		public Dictionary<string, string> GetConfigParamsByGroup(string group)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetConfigParamsByGroup(group);
			}
		}

		/// <summary>
		/// Makes one read on a fresh loader and changes nothing.
		/// </summary>
		public LicenseInfo GetLicenseInfo()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetLicenseInfo();
			}
		}

		/// <summary>
		/// isRvm picks which of two server operations receives the serial, and exactly one of them
		/// runs. Both return the resulting LicenseInfo.
		/// </summary>
		public LicenseInfo UpdateLicenseSerial(string serial, bool isRvm)
		{
			using (var proxy = GetApiProxy())
			{
				return isRvm ? proxy.UpdateRvmLicenseSerial(serial) : proxy.UpdateLicenseSerial(serial);
			}
		}

		/// <summary>
		/// Makes the same isRvm split as UpdateLicenseSerial, but sends raw license bytes in place
		/// of a serial string.
		/// </summary>
		public LicenseInfo UpdateLicense(byte[] data, bool isRvm)
		{
			using (var proxy = GetApiProxy())
			{
				return isRvm ? proxy.UpdateRvmLicense(data) : proxy.UpdateLicense(data);
			}
		}
		
		/// <summary>
		/// Passes the license bytes through unchanged and returns whatever LicenseInfo the server
		/// reads from them.
		/// </summary>
		public LicenseInfo GetLicenseContent(byte[] data)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetLicenseContent(data);
			}
		}

		/// <summary>
		/// The serial counterpart of GetLicenseContent. The string is forwarded untouched.
		/// </summary>
		public LicenseInfo GetSerialContent(string serial)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetSerialContent(serial);
			}
		}

		public StatisticEntityMap GetEntities()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetEntities();
			}
		}

		/// <summary>
		/// pageSize is forwarded without a range check, so any limit on it lies with the server.
		/// </summary>
		public StatisticsCollectorWrapper GetStatistics(int pageSize)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetStatistics(pageSize);
			}
		}

		/// <summary>
		/// Passes the same page size together with a timestamp. The timestamp's Kind is not
		/// converted here, unlike in GetDeviceHistory.
		/// </summary>
		public StatisticsCollectorWrapper GetFilteredStatistics(int pageSize, DateTime timeStamp)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetFilteredStatistics(pageSize, timeStamp);
			}
		}

		/// <summary>
		/// Returns the server's string result as is.
		/// </summary>
		public string PruneStatistics(DateTime timeStamp)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.PruneStatistics(timeStamp);
			}
		}

		/// <summary>
		/// The username goes to the server exactly as given, with no trimming or case change.
		/// </summary>
		public ActiveDirectoryEntity GetActiveDirectoryUserByUsername(string username)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetActiveDirectoryUserByUsername(username);
			}
		}

		/// <summary>
		/// Returns the server's list of validation problems, which is the caller's only sign of
		/// rejected values.
		/// </summary>
		public IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.SetConfigParams(configParams);
			}
		}

		/// <summary>
		/// The public name differs from the call it makes: the loader's PlainProgramFileBiDiff does
		/// the work.
		/// </summary>
		public byte[] ProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.PlainProgramFileBiDiff(biId, biIds);
			}
		}

		/// <summary>
		/// All eight arguments are forwarded in their declared order, including the enforce,
		/// mCleanup and plain flags.
		/// </summary>
		public byte[] ProgramFileCvdDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers,
			IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup, bool plain)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ProgramFileCvdDiff(biId, addedAppLayers, removedAppLayers, cvdIds, collectionIds, enforce, mCleanup, plain);
			}
		}

		/// <summary>
		/// Only validates. CreateReferenceCvdFromBi below performs the operation, and its
		/// parameters come in a different order.
		/// </summary>
		public AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(ContainerId containerId, ImageIdentifier baseImageIdentifier)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateCreateReferenceCvdFromBi(containerId, baseImageIdentifier);
			}
		}

		/// <summary>
		/// Returns a TaskInfo for the operation the server starts.
		/// </summary>
		public TaskInfo CreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier, ContainerId containerId,
			PolicyIdentifier policyIdentifier)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.CreateReferenceCvdFromBi(baseImageIdentifier, containerId, policyIdentifier);
			}
		}

		public IList<ManagementCvdInfo> GetAssociatedCvds(TaskId taskId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetAssociatedCvds(taskId);
			}
		}

		/// <summary>
		/// The device id goes to the server unchanged, and the candidate list comes back as is.
		/// </summary>
		public IList<BaseImageInfo> GetUpdateCandidateAppLayersForDevice(ContainerId deviceId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetUpdateCandidateAppLayersForDevice(deviceId);
			}
		}

        /// <summary>
        /// Asks the reporting API for the parameters of the report at the given path.
        /// </summary>
        public ReportingParameter[] GetReortParameters(string path)
        {
            using (var proxy = GetApiProxy())
            {
                return proxy.ReportingGetReportParameters(path);
            }
        }

		/// <summary>
		/// The integer layer id and version bound are passed as they are.
		/// </summary>
		public IList<BaseImageInfo> GetBiVersions(int biId, ImageVersion maxVersion)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetBiVersions(biId, maxVersion);
			}
		}

		/// <summary>
		/// The filter array is forwarded untouched, so its length and meaning are whatever
		/// ReportingListReports expects.
		/// </summary>
		public ReportingCatalogItem[] ListReports(string name, bool[] typeFileters)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ReportingListReports(name, typeFileters);
			}
		}

		public ReportingCatalogItem[] ListReportsByName(string searchString)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ReportingListReportsByName(searchString);
			}
		}

		/// <summary>
		/// Passes null as the fourth argument of ReportingGenerateReport. The caller receives the
		/// stream after the loader has been disposed and is responsible for disposing the stream.
		/// </summary>
		public Stream GenerateReport(string path, string sessionId, string format)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ReportingGenerateReport(path, sessionId, format, null);
			}
		}

		/// <summary>
		/// Deletes the whole list in one server call, not one call per report.
		/// </summary>
		public void DeleteReports(IList<string> reports)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.ReportingDeleteItems(reports);
			}
		}

		/// <summary>
		/// Keeping the result in a local changes nothing. The value is computed before the using
		/// block disposes the loader, just as a direct return inside the block would be.
		/// </summary>
		public string ValidateReportGeneration(string path, ParameterValue[] parameterValues, string format)
		{
			using (var proxy = GetApiProxy())
			{
				var ret = proxy.ReportingValidateReportGeneration(path, parameterValues, format);

				return ret;
			}
		}

		/// <summary>
		/// Creates a catalog item from the definition bytes. ReportingUpdateReport below changes an
		/// existing one.
		/// </summary>
		public ReportingCatalogItem ReportingCreateReport(string report, string description, byte[] definition)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ReportingCreateReport(report, description, definition);
			}
		}

		public ReportingCatalogItem ReportingUpdateReport(string report, string name, string description, byte[] definition)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ReportingUpdateReport(report, name, description, definition);
			}
		}

		/// <summary>
		/// Validates server settings without storing them. SetReportServerInfo stores them.
		/// </summary>
		public IList<ValidationProblem> ValidateReportServer(ReportServerInfo serverInfo)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateReportServer(serverInfo);
			}
		}

		/// <summary>
		/// The public name and the loader call differ (GetEmailSettingInfo), but the result passes
		/// through unchanged.
		/// </summary>
		public EmailSettingInfo GetEmailSetting()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetEmailSettingInfo();
			}
		}

		/// <summary>
		/// Saves settings through SetEmailSettingInfo. Nothing is returned.
		/// </summary>
		public void UpdateEmailSetting(EmailSettingInfo info)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.SetEmailSettingInfo(info);
			}
		}

		/// <summary>
		/// The container type and page properties both go to the server. The filtering and sorting
		/// in pageProperties are done there.
		/// </summary>
		public QueryPage<ContainerInfo> NextContainers(ContainerType containerType, PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextContainers(containerType, pageProperties);
			}
		}

		public IList<ContainerInfo> GetPotentialBranchReflectors(ContainerId deviceId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetPotentialBranchReflectors(deviceId);
			}
		}

		/// <summary>
		/// Uses the loader's NextAllPvds, which is a separate call from the NextPvds used by
		/// NextPvds, GetCvds and HandleUserAllCvdsSearch.
		/// </summary>
		public QueryPage<ManagementCvdInfo> NextAllPvds(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextAllPvds(pageProperties);
			}
		}

		public QueryPage<PolicyInfo> NextPolicies(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextPolicies(pageProperties);
			}
		}

		public QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextPvds(pageProperties);
			}
		}

		/// <summary>
		/// Returns a stream to the caller after the loader is disposed, just as GenerateReport
		/// does.
		/// </summary>
		public Stream DownloadReports(IList<long> reportsIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.DownloadReports(reportsIds);
			}
		}

		public ReportServerInfo GetReportServerInfo()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetReportServerInfo();
			}
		}

		public void SetReportServerInfo(ReportServerInfo info)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.SetReportServerInfo(info);
			}
		}

		/// <summary>
		/// Returns each volume together with its CVD count, as computed on the server.
		/// </summary>
		public QueryPage<VolumeWithCvdCount> NextVolumes(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextVolumes(pageProperties);
			}
		}

		/// <summary>
		/// Only checks whether one volume could be force-removed. ForceRemoveVolumes does the
		/// removal.
		/// </summary>
		public IList<ValidationProblem> ValidateForceRemoveVolume(int id)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateForceRemoveVolume(id);
			}
		}

		/// <summary>
		/// Removes the whole list of policies in one server call.
		/// </summary>
		public void RemovePolicies(IList<PolicyIdentifier> policyIdentifiers)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.RemovePolicies(policyIdentifiers);
			}
		}

		/// <summary>
		/// All listed layer versions go in a single call.
		/// </summary>
		public void RemoveBaseImageVersion(IList<ImageIdentifier> biIdentifiers)
		{
			using(var proxy = GetApiProxy())
			{
				proxy.RemoveBaseImageVersion(biIdentifiers);
			}
		}

		/// <summary>
		/// includeReference decides which of two server operations runs, and exactly one of them is
		/// called for the given policy.
		/// </summary>
		public void UpgradePolicy(PolicyIdentifier policyIdentifier, bool includeReference)
		{
			using(var proxy = GetApiProxy())
			{
				if (includeReference)
				{
					proxy.UpgradePolicyIncludeReference(policyIdentifier);
				}
				else
				{
					proxy.UpgradePolicy(policyIdentifier);
				}
			}
		}

		public IList<PolicyInfo> GetPolicyVersions(int policyId, ImageVersion maxVersion)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetPolicyVersions(policyId, maxVersion);
			}
		}

		/// <summary>
		/// Fetches the policy body for one identifier. GetFactoryPolicyContent needs no identifier.
		/// </summary>
		public DesktopPolicy GetPolicyContent(PolicyIdentifier policy)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetPolicyContent(policy);
			}
		}

		public DesktopPolicy GetFactoryPolicyContent()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetFactoryPolicyContent();
			}
		}

		/// <summary>
		/// Ids of zero or below are answered here with version 0.0, without opening a loader or
		/// impersonating. For example, policyId 0 returns ImageVersion(0, 0) and the server is not
		/// asked.
		/// </summary>
		public ImageVersion GetLatestPolicyVersion(int policyId)
		{
			if (policyId <= 0)
			{
				return new ImageVersion(0, 0);
			}

			using (var proxy = GetApiProxy())
			{
				return proxy.GetLatestPolicyVersion(policyId);
			}
		}

		/// <summary>
		/// Returns the info for exactly the identifier passed.
		/// </summary>
		public PolicyInfo GetPolicyInfo(PolicyIdentifier policy)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetPolicyInfo(policy);
			}
		}

		/// <summary>
		/// Sends only the name and description. The policy body is changed through UpdatePolicy.
		/// </summary>
		public void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string name, string description)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.UpdatePolicyInfo(policyIdentifier, name, description);
			}
		}

		/// <summary>
		/// The policy object moves from last to first position when passed to the loader's
		/// AddPolicy.
		/// </summary>
		public void AddPolicy(string name, string description, DesktopPolicy desktopPolicy)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AddPolicy(desktopPolicy, name, description);
			}
		}

		/// <summary>
		/// Returns the PolicyIdentifier that the loader's UpdatePolicy yields, not the one passed
		/// in.
		/// </summary>
		public PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.UpdatePolicy(policyIdentifier, desktopPolicy);
			}
		}

		/// <summary>
		/// The list of volume ids goes in a single call.
		/// </summary>
		public IList<VolumeWithCvdCount> GetVolumes(IList<int> ids)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetVolumes(ids);
			}
		}

		/// <summary>
		/// Returns the same results as NextPvds. Typing the variable as IAdminApiLoader changes
		/// nothing, since GetApiProxy already returns that type.
		/// </summary>
		public QueryPage<ManagementCvdInfo> GetCvds(PageProperties pageProperties)
		{
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				return proxy.NextPvds(pageProperties);
			}
		}

		/// <summary>
		/// Reads agent details for one container.
		/// </summary>
		public AgentInformation GetContainerAgentInfo(ContainerId containerId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetContainerAgentInfo(containerId);
			}
		}

		/// <summary>
		/// Turns free text into a server-side CVD query. Each word becomes a group of field tests
		/// joined by OR, and the groups themselves are joined by OR. Matching is case-insensitive,
		/// and results are sorted by name. A query with no usable word gets an empty page without a
		/// server call. A null query throws at ToLower.
		/// </summary>
		public QueryPage<ManagementCvdInfo> GetCvds(string query, int pageSize, int pageIndex)
		{
			// Lowercases with the current culture and then splits on single spaces only. For
			// example, "Win  42" becomes "win", "", "42", and the empty token is skipped below.
			string[] words = query.ToLower().Split(' ');

			// Because the outer expression is an OR, words never narrow each other. "win 42"
			// returns CVDs that match "win" in some field or "42" in some field.
			var filter = FilterExpressions.Or();

			// Built once and reused for every word.
			OSVersionStringEnum enu = new OSVersionStringEnum();
			foreach (string word in words)
			{
				// Trim also removes tabs or other whitespace at the token's ends, which Split(' ')
				// leaves in place.
				var wordTrimmed = word.Trim();

				// Empty tokens come from leading, trailing or repeated spaces. Skipping them keeps
				// an empty Contains test out of the query.
				if (wordTrimmed == string.Empty)
				{
					continue;
				}

				// Collects every test for this one word. A CVD needs to pass only one of them.
				var orExp = FilterExpressions.Or();

				// Every OS version whose lowercased display text contains the word adds its own
				// equality test. A word that matches three display names adds three Eq tests, and
				// one that matches none adds nothing here.
				foreach (var value in enu.Values)
				{
					var str = enu.ToString(value).ToLower();
					// Both sides are lowercase at this point, so an ordinal substring search
					// ignores case. IndexOf returns -1 when the word is absent.
					if (str.IndexOf(wordTrimmed, StringComparison.Ordinal) > -1)
					{
						orExp.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_OS_VERSION, QueryFilterOperator.Eq, value));
					}
				}

				long id;
				// Words that parse as a long also test the CVD id for equality. "42" adds CVD_ID
				// == 42 besides the text tests, and "abc" adds no id test.
				if (long.TryParse(wordTrimmed, out id))
				{
					orExp.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_ID, QueryFilterOperator.Eq, id));
				}

				// These five Contains tests are added for every word, numeric or not, so every
				// group that reaches the outer filter is non-empty.
				orExp.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_NAME, QueryFilterOperator.Contains, wordTrimmed));
				orExp.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_CONTAINER_AD_DOMAIN_NAME, QueryFilterOperator.Contains, wordTrimmed));
				orExp.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_USERNAME, QueryFilterOperator.Contains, wordTrimmed));
				orExp.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_COMMENT, QueryFilterOperator.Contains, wordTrimmed));
				orExp.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_IP_ADDRESS_V4, QueryFilterOperator.Contains, wordTrimmed));

				// Adds one group per non-empty word, in the order the words appear in the query.
				filter.FilterExpressions.Add(orExp);
			}

			// The count is zero only when the query held no non-empty word, for example "" or "
			// ". The page returned is built locally and the server is not contacted.
			if (filter.FilterExpressions.Count == 0)
			{
				return new QueryPage<ManagementCvdInfo>(new List<ManagementCvdInfo>(), 1, 1, 0, false);
			}

			// Sorts by CVD name ascending. pageSize and pageIndex are forwarded without range
			// checks.
			var props = new PageProperties
			{
				Filter = filter,
				SortDescription = new SortDescription(ElementProperties.CVD_NAME, ElementsOrder.ASCENDING),
				PageSize = pageSize,
				PageIndex = pageIndex
			};

			using (var proxy = GetApiProxy())
			{
				return proxy.NextPvds(props);
			}
		}

		/// <summary>
		/// Selects CVDs whose migration target domain name is not null.
		/// </summary>
		public QueryPage<ManagementCvdInfo> GetCentralizedCvds()
		{
			// Sets only the page size and filter. The page index and sort keep PageProperties'
			// defaults, so at most one page of up to 32766 items is requested.
			var props = new PageProperties
			{
				PageSize = 32766,
				Filter = FilterExpressions.And(new FilterDescription(ElementProperties.CVD_MIGRATION_TARGET_DOMAIN_NAME, QueryFilterOperator.Neq, null))
			};
			using (var proxy = GetApiProxy())
			{
				return proxy.NextPvds(props);
			}
		}

		/// <summary>
		/// The public name differs from the loader call it makes, which is NextBIs.
		/// </summary>
		public QueryPage<BaseImageInfo> NextLayers(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextBIs(pageProperties);
			}
		}

		public QueryPage<LayerGroupInfo> NextLayerGroups(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextLayerGroups(pageProperties);
			}
		}

		/// <summary>
		/// The array of ids goes in one GetContainers call.
		/// </summary>
		public IList<ContainerInfo> GetDevicesInfo(ContainerId[] deviceIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetContainers(deviceIds);
			}
		}

		/// <summary>
		/// Cancels all listed assignments in one call.
		/// </summary>
		public void CancelLayerAssignments(IList<long> ids)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.CancelLayerAssignments(ids);
			}
		}

		/// <summary>
		/// onlyCompleted is forwarded, and the whole id list is handled by one server call.
		/// </summary>
		public void ApplyMigrationAssignments(IList<long> ids, bool onlyCompleted)
		{
			using(var proxy = GetApiProxy())
			{
				proxy.ApplyMigrationAssignment(ids, onlyCompleted);
			}
		}

		public void ApplyProvisioningAssignments(IList<long> ids, bool onlyCompleted)
		{
			using(var proxy = GetApiProxy())
			{
				proxy.ApplyProvisioningAssignment(ids, onlyCompleted);
			}
		}

		/// <summary>
		/// Builds one loader, and so one impersonation, per task id, in list order. If a call
		/// throws, the loop stops: ids before it have already been applied and later ids are not
		/// tried.
		/// </summary>
		public void ApplyLayerDownloadTasks(IList<TaskId> taskIds, bool onlyCompleted)
		{
			foreach(var taskId in taskIds)
			{
				using (var proxy = GetApiProxy())
				{
					proxy.ApplyLayerDownloadTask(taskId, onlyCompleted);
				}
			}
		}

		/// <summary>
		/// Unlike ApplyLayerDownloadTasks, which works on task ids, this sends all assignment ids
		/// in a single call.
		/// </summary>
		public void ApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted)
		{
			using(var proxy = GetApiProxy())
			{
				proxy.ApplyLayerDownloadAssignment(ids, onlyCompleted);
			}
		}

		public IList<ExtendedArchiveInfo> GetCvdArchives(PvdId cvdId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetCvdArchives(cvdId);
			}
		}

		public IList<ManagementCvdInfo> GetPvds(IList<PvdId> pvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetPvds(pvdIds);
			}
		}

		/// <summary>
		/// Looks up a single CVD through the batch API. It returns null when the result is null or
		/// empty, otherwise the first entry. An id the server does not know, giving an empty list,
		/// returns null.
		/// </summary>
		public ManagementCvdInfo GetPvd(PvdId pvdId)
		{
			using (var proxy = GetApiProxy())
			{
				IList<PvdId> pvdIds = new List<PvdId> { pvdId };

				var containerInfos = proxy.GetPvds(pvdIds);
				return containerInfos != null && containerInfos.Count > 0 ? containerInfos[0] : null;
			}
		}

		/// <summary>
		/// Passes every id and layer identifier, plus the volume id, to AssignContainerToNewCvd
		/// unchanged.
		/// </summary>
		public void AssignDeviceToNewCvd(IList<ContainerId> deviceIds, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayerIdentifier, IList<ImageIdentifier> layerIdentifiers, int volumeId)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AssignContainerToNewCvd(deviceIds, policyIdentifier, baseLayerIdentifier, layerIdentifiers, volumeId);
			}
		}

		/// <summary>
		/// Mirrors AssignDeviceToNewCvd but calls the reference variant on the server.
		/// </summary>
		public void AssignDeviceToNewReferenceCvd(IList<ContainerId> deviceIds, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayerIdentifier, IList<ImageIdentifier> layerIdentifiers, int volumeId)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AssignContainerToNewReferenceCvd(deviceIds, policyIdentifier, baseLayerIdentifier, layerIdentifiers, volumeId);
			}
		}

		/// <summary>
		/// The public name differs from the loader call, RevertCvd. Both flags are forwarded as
		/// given.
		/// </summary>
		public TaskInfo RevertToSnapshot(PvdId cvdId, ExtendedArchiveInfo snapshotInfo, DomainInfo domainInfo, bool restoreSysOnly, bool allowDecrypted)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.RevertCvd(cvdId, snapshotInfo, domainInfo, restoreSysOnly, allowDecrypted);
			}
		}

		/// <summary>
		/// The snapshot info moves ahead of the device id when passed to the loader's
		/// ValidateRevert.
		/// </summary>
		public ValidationResult ValidateRevertToSnapshot(ContainerId deviceId, ExtendedArchiveInfo snapshotInfo, DomainInfo domainInfo, bool restoreSysOnly)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateRevert(snapshotInfo, deviceId, domainInfo, restoreSysOnly);
			}
		}

		/// <summary>
		/// Sends the confirmation with the caller's flags. Nothing is returned.
		/// </summary>
		public void ConfirmRestorePendingDevice(ContainerId containerId, bool systemOnly, bool allowDecrypted)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.ConfirmRestore(containerId, systemOnly, allowDecrypted);
			}
		}

		/// <summary>
		/// All eight arguments are passed through in order. The uOnly and allowDecrypted flags are
		/// not interpreted here.
		/// </summary>
		public TaskInfo AssignContainerToAnExistingCvd(ContainerId deviceId, PvdId cvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addLayerIdentifiers,
													   IList<ImageIdentifier> removeLayerIdentifiers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.AssignContainerToAnExistingCvd(deviceId, cvdId, biIdentifier, addLayerIdentifiers, removeLayerIdentifiers, domainInfo, uOnly, allowDecrypted);
			}
		}

		public TaskInfo AssignContainerToAnExistingReferenceCvd(ContainerId deviceId, PvdId cvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addLayerIdentifiers,
															   IList<ImageIdentifier> removeLayerIdentifiers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.AssignContainerToAnExistingReferenceCvd(deviceId, cvdId, biIdentifier, addLayerIdentifiers, removeLayerIdentifiers, domainInfo, uOnly, allowDecrypted);
			}
		}

		/// <summary>
		/// Always passes true as the fourth argument of the loader's BiLessRebase, so callers
		/// cannot set it.
		/// </summary>
		public TaskInfo BiLessRebase(ContainerId deviceId, PvdId cvdId, DomainInfo domainInfo)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.BiLessRebase(deviceId, cvdId, domainInfo, true);
			}
		}

		/// <summary>
		/// Takes concrete List parameters but only forwards them.
		/// </summary>
		public ValidationResult ValidateRebase(ContainerId deviceId, PvdId cvdId, ImageIdentifier biIdentifier, List<ImageIdentifier> addedAppLayers, List<ImageIdentifier> removedAppLayers, DomainInfo domainInfo)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateRebase(deviceId, cvdId, biIdentifier, addedAppLayers, removedAppLayers, domainInfo);
			}
		}

		public ValidationResult ValidateBiLessRebase(ContainerId deviceId, PvdId cvdId, DomainInfo domainInfo)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateBiLessRebase(deviceId, cvdId, domainInfo);
			}
		}

		/// <summary>
		/// The UOnly variant is a separate server call, not a flag on ValidateBiLessRebase.
		/// </summary>
		public ValidationResult ValidateBiLessRebaseUOnly(ContainerId deviceId, PvdId cvdId, DomainInfo domainInfo)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateBiLessRebaseUOnly(deviceId, cvdId, domainInfo);
			}
		}

		public AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId deviceId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateRestore(deviceId);
			}
		}

		/// <summary>
		/// Uses device id 0 and no layer-type filter, so the full list the server returns for
		/// ContainerId(0) comes back.
		/// </summary>
		public IList<BaseImageInfo> GetBaseImagesForUpdate()
		{
			return GetBaseImages(0, null);
		}

		/// <summary>
		/// Wraps the long id in a ContainerId and always asks the server for the full list. Any
		/// layer-type filtering happens here, afterwards.
		/// </summary>
		public IList<BaseImageInfo> GetBaseImages(long deviceId, LayerType? layerType)
		{
			using (var proxy = GetApiProxy())
			{
				var baseImages = proxy.ListHighestVersionLayerHighestVersionBaseImagesPerBiidUsingUpgradeCodesFromDevice(new ContainerId(deviceId));

				// When layerType is null, the server's list is returned as is. Otherwise a new
				// list holds only entries whose LayerType equals it, using lifted nullable
				// equality.
				if (layerType != null)
				{
					baseImages = baseImages.Where(x => x.LayerType == layerType).ToList();
				}

				return baseImages;
			}
		}

		/// <summary>
		/// Returns the server's result wrapped in an
		/// AssignmentAndDriveCompatibilityValidationResult, with only its
		/// AssignmentCompatibilityValidationResult property set.
		/// </summary>
		public ValidationResult ValidateCaptureLayer(ContainerId deviceId, LayerType layerType)
		{
			AssignmentCompatibilityValidationResult cRslt;
			// The result is captured in the outer local, so the wrapping below runs after the
			// loader is disposed.
			using (var proxy = GetApiProxy())
			{
				cRslt = proxy.ValidateCaptureLayer(deviceId, layerType);
			}

			return new AssignmentAndDriveCompatibilityValidationResult { AssignmentCompatibilityValidationResult = cRslt };
		}

		/// <summary>
		/// Validates one CVD through the batch call. It sends a one-item list, keeps only results
		/// whose ElementId equals cvdId, and casts each one to ValidationResult. If no result
		/// carries that id, the caller gets an empty list and not null.
		/// </summary>
		public IList<ValidationResult> ValidateSetDriverLibrary(long cvdId)
		{
			IList<AssignmentCompatibilityValidationResult> cRslts;
			using (var proxy = GetApiProxy())
			{
				cRslts = proxy.ValidateSetDriverLibrary(new List<PvdId> { new PvdId(cvdId) });
			}

			return cRslts
				.Where(mngmtResult => mngmtResult.ElementId == cvdId)
				.Select(mngmtResult => (ValidationResult)mngmtResult)
				.ToList();
		}

		/// <summary>
		/// The batch overload returns the server's results without filtering or casting.
		/// </summary>
		public IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> cvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateSetDriverLibrary(cvdIds);
			}
		}

		/// <summary>
		/// The nullable layer id and the license keys are forwarded unchanged.
		/// </summary>
		public TaskInfo CaptureLayer(PvdId cvdId, int? biid, string name, string description, ImageVersion imageVersion, LayerType layerType,
			IList<LicenseKey> licenseKeys)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.CaptureLayer(cvdId, biid, name, description, imageVersion, layerType, licenseKeys);
			}
		}

		/// <summary>
		/// Returns the TaskInfo that the server's StartAppLayerCapture yields.
		/// </summary>
		public TaskInfo StartAppLayerCapture(ContainerId containerId, PolicyIdentifier policyId, int volumeId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.StartAppLayerCapture(containerId, policyId, volumeId);
			}
		}

		public QueryPage<TaskInfo> NextTasks(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextTasks(pageProperties);
			}
		}

		public QueryPage<TransactionInfo> NextTransactions(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextTransactions(pageProperties);
			}
		}

		/// <summary>
		/// The aggregated transaction id narrows the paging to its sub-transactions.
		/// </summary>
		public IList<SubTransactionInfo> NextSubTransactions(TransactionId aggregated, PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextSubTransactions(aggregated, pageProperties);
			}
		}

		public QueryPage<EventInfo> NextEvents(PageProperties pageProperties)
		{
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				return proxy.NextEvents(pageProperties);
			}
		}

		/// <summary>
		/// The single ack flag applies to every id in the list.
		/// </summary>
		public void AckEvents(IList<EventId> ids, bool ack)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AckEvents(ids, ack);
			}
		}

		public void DeleteEvents(IList<EventId> ids)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.DeleteEvents(ids);
			}
		}

		/// <summary>
		/// Deletes whatever matches the filter on the server side. No ids are resolved here first.
		/// </summary>
		public void DeleteEventsByFilter(FilterExpression filters)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.DeleteEventsByFilter(filters);
			}
		}

		public QueryPage<AuditEventInfo> NextAuditEvents(PageProperties pageProperties)
		{
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				return proxy.NextAuditEvents(pageProperties);
			}
		}

		/// <summary>
		/// Requests the full range by passing DateTime.MinValue and DateTime.MaxValue to the
		/// three-argument overload.
		/// </summary>
		public IList<TimelineInfo> GetDeviceHistory(long cvdId)
		{
			return GetDeviceHistory(cvdId, DateTime.MinValue, DateTime.MaxValue);
		}

		/// <summary>
		/// Leaves the end of the range open with DateTime.MaxValue.
		/// </summary>
		public IList<TimelineInfo> GetDeviceHistory(long cvdId, DateTime startTime)
		{
			return GetDeviceHistory(cvdId, startTime, DateTime.MaxValue);
		}

		/// <summary>
		/// Converts both bounds to UTC before sending. ToUniversalTime treats Local and Unspecified
		/// kinds as local time and leaves Utc values as they are.
		/// </summary>
		public IList<TimelineInfo> GetDeviceHistory(long cvdId, DateTime startTime, DateTime endTime)
		{
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				return proxy.GetTimelineForCvd(new PvdId(cvdId), startTime.ToUniversalTime(), endTime.ToUniversalTime());
			}
		}

		public ContainerCharacteristics GetContainerCharacteristics(ContainerId deviceId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetContainerCharacteristics(deviceId);
			}
		}

		public MachineInventory GetCvdMachineInventory(PvdId cvdId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetCvdMachineInventory(cvdId);
			}
		}

		/// <summary>
		/// Wraps the long id in a PvdId for the server call.
		/// </summary>
		public ManagementCvdInfo GetCvdInfo(long cvdId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetCvdInfo(new PvdId(cvdId));
			}
		}

		public ContainerDriverInfo GetContainerProfileInfo(ContainerId deviceId)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.GetContainerProfileInfo(deviceId);
			}
		}

		/// <summary>
		/// The public name differs from the loader call it makes, ListCvdUsers.
		/// </summary>
		public IList<CvdUserBinding> GetCvdUsers(PvdId cvdId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ListCvdUsers(cvdId);
			}
		}

		/// <summary>
		/// Validates a collection-level migration without starting it.
		/// </summary>
		public CollectionsAssignmentValidationResut ValidateCollectionMigration(IList<CollectionId> collectionIds, DomainInfo domainInfo, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateCollectionMigration(collectionIds, domainInfo, biIdentifier, appLayerIdentifiers);
			}
		}

		public CollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(IList<CollectionId> collectionIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateSetCollectionDriverLibrary(collectionIds);
			}
		}

		public CollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(IList<CollectionId> collectionIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateEnforceAllCollectionLayers(collectionIds);
			}
		}

		/// <summary>
		/// downloadOnly is forwarded, so the check matches the kind of assignment the caller
		/// intends.
		/// </summary>
		public CollectionsAssignmentValidationResut ValidateCollectionBiAssignment(IList<CollectionId> collectionIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateCollectionBiAssignment(collectionIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly);
			}
		}

		public IList<AssignmentCompatibilityValidationResult> ValidateBiEnforcement(IList<PvdId> cvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateBiEnforcement(cvdIds);
			}
		}

		/// <summary>
		/// Sets the driver library for all listed CVDs in one call.
		/// </summary>
		public void SetDriverLibrary(IList<PvdId> cvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.SetDriverLibrary(cvdIds);
			}
		}

		public void RestartContainers(IList<ContainerId> containerIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.RestartContainers(containerIds);
			}
		}

		/// <summary>
		/// Suspending is done as AllowNetworkOperations with false.
		/// </summary>
		public void SuspendContainers(IList<ContainerId> containerIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AllowNetworkOperations(containerIds, false);
			}
		}

		/// <summary>
		/// Resuming is the same call with true.
		/// </summary>
		public void ResumeContainers(IList<ContainerId> containerIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AllowNetworkOperations(containerIds, true);
			}
		}

		/// <summary>
		/// markUploadNow applies to every container in the list.
		/// </summary>
		public void WakeUpContainer(IList<ContainerId> containerIds, bool markUploadNow)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.WakeUpContainer(containerIds, markUploadNow);
			}
		}

		public TaskInfo CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.CollectSysReports(containerIds, sysreportCollectionInfo);
			}
		}

		/// <summary>
		/// The server is chosen by an integer id, unlike the container-based CollectSysReports.
		/// </summary>
		public TaskInfo CollectServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.CollectServerSysReport(serverId, sysreportCollectionInfo);
			}
		}

		/// <summary>
		/// Wraps the long id in a PvdId. The comment string is sent unchanged.
		/// </summary>
		public void UpdateCvdComment(long cvdId, string comment)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.UpdateCvdComment(new PvdId(cvdId), comment);
			}
		}
		
		/// <summary>
		/// Default limits are four users and seven CVDs per user unless the caller passes others.
		/// </summary>
		public IList<UserCvdQuickSearchInfo> HandleUserCvdQuickSearch(string userInput, int maxNumOfUsers = 4, int maxNumOfCvdsPerUser = 7)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.HandleUserCvdQuickSearch(userInput, maxNumOfUsers, maxNumOfCvdsPerUser);
			}
		}

		/// <summary>
		/// Calls the loader's NextCvds and returns quick-search rows, while HandleUserAllCvdsSearch
		/// below calls NextPvds.
		/// </summary>
		public QueryPage<UserCvdQuickSearchInfo> HandleUserCvdSearch(PageProperties props)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextCvds(props);
			}
		}

		public QueryPage<ManagementCvdInfo> HandleUserAllCvdsSearch(PageProperties props)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextPvds(props);
			}
		}

		/// <summary>
		/// Makes the same server call as NextContainers.
		/// </summary>
		public QueryPage<ContainerInfo> HandleUserAllContainersSearch(ContainerType type, PageProperties props)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextContainers(type, props);
			}
		}

		/// <summary>
		/// The blocked list and the mCleanup flag go through unchanged.
		/// </summary>
		public TaskInfo EnforceAllLayers(IList<PvdId> ids, IList<PvdId> blocked, bool mCleanup)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.EnforceAllLayers(ids, blocked, mCleanup);
			}
		}

		public System.Version GetServerVersion()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetServerVersion();
			}
		}

		public PermissionsListInfo GetPermissions()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetPermissions();
			}
		}

		public IList<AdGroupInfo> ListAdGroups(ContainerId containerId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ListAdGroups(containerId);
			}
		}

		/// <summary>
		/// Looks up a single event through the batch call. An empty result list gives null,
		/// otherwise the first item.
		/// </summary>
		public EventInfo GetEventInfo(long eventId)
		{
			using (var proxy = GetApiProxy())
			{
				IList<EventInfo> events = proxy.GetEvents(new List<EventId>{new EventId(eventId)});
				return events.Count == 0 ? null : events[0];
			}
		}

		/// <summary>
		/// Follows the same single-item pattern as GetEventInfo, but the audit API takes plain long
		/// ids.
		/// </summary>
		public AuditEventInfo GetAuditEventInfo(long eventId)
		{
			using (var proxy = GetApiProxy())
			{
				var events = proxy.GetAuditEvents(new List<long>{eventId});
				return events.Count == 0 ? null : events[0];
			}
		}

		/// <summary>
		/// Wraps the id in a TransactionId. An empty list returns null.
		/// </summary>
		public TransactionInfo GetTransaction(long transactionId)
		{
			using (var proxy = GetApiProxy())
			{
                IList<TransactionInfo> transactions = proxy.GetTransactions(new List<TransactionId> { new TransactionId(transactionId) });
				return transactions.Count == 0 ? null : transactions[0];
			}
		}

		/// <summary>
		/// A List&lt;TaskId&gt; argument binds to this overload and any other IList&lt;TaskId&gt;
		/// to the one below. Both make the same server call.
		/// </summary>
		public IList<TaskInfo> GetTasks(List<TaskId> taskIds)
		{
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				return proxy.GetTasks(taskIds);
			}
		}

        public IList<EventInfo> GetEvents(IList<EventId> eventIds)
        {
            using (IAdminApiLoader proxy = GetApiProxy())
            {
                return proxy.GetEvents(eventIds);
            }
        }

		/// <summary>
		/// Looks up one assignment by plain long id. An empty list returns null.
		/// </summary>
		public AssignmentInfo GetAssignment(long assignmentId)
		{
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				IList<AssignmentInfo> assignments = proxy.GetAssignments(new List<long>{assignmentId});
				return assignments.Count == 0 ? null : assignments[0];
			}
		}

		/// <summary>
		/// Wraps the long in an AlarmId for the server call.
		/// </summary>
		public AlarmInfo GetAlarmInfo(long alarmId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetAlarmInfo(new AlarmId(alarmId));
			}
		}

		public IQueryPage<QueryProjectionsResult> GetTransactionProjections(PageProperties pageProperties)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.GetTransactionProjections(pageProperties);
			}
		}

		public IQueryPage<QueryProjectionsResult> GetSubTransactionProjections(PageProperties pageProperties)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.GetSubTransactionProjections(pageProperties);
			}
		}

		public IQueryPage<QueryProjectionsResult> GetCvdProjections(PageProperties pageProperties)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.GetCvdProjections(pageProperties);
			}
		}

		/// <summary>
		/// The public name differs from the loader call, GetDisconnectInfo. hoursBack is forwarded
		/// unchecked.
		/// </summary>
		public QueryPage<QueryProjectionsResult> GetShortDisconnectInfo(PageProperties pageProperties, int hoursBack)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetDisconnectInfo(pageProperties, hoursBack);
			}
		}

		public QueryPage<AssignmentInfo> NextAssignments(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextAssignments(pageProperties);
			}
		}

		public QueryPage<AssignmentInfo> NextCollectionAssignments(PageProperties pageProperties, int collectionId)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.NextCollectionAssignments(pageProperties, collectionId);
			}
		}
		
		public QueryPage<QueryProjectionsResult> GetAssignmentProjections(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetAssignmentProjections(pageProperties);
			}
		}

		/// <summary>
		/// The public name says devices, but the call made is GetContainerProjections with the
		/// given container type.
		/// </summary>
		public IQueryPage<QueryProjectionsResult> GetDeviceProjections(PageProperties pageProperties, ContainerType containerType)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetContainerProjections(pageProperties, containerType);
			}
		}

		public QueryPage<ManagementCvdInfo> NextCollectionCvds(CollectionId collectionId, PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextCollectionCvds(collectionId, pageProperties);
			}
		}

		/// <summary>
		/// All four filters are forwarded, and selection is done on the server.
		/// </summary>
		public QueryPage<ManagementCvdInfo> NextBiImageCvds(PageProperties pageProperties, int biId, LayerStatus layerStatus, bool isBaseImage)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextBiImageCvds(pageProperties, biId, layerStatus, isBaseImage);
			}
		}

		/// <summary>
		/// Returns the id the server assigns to the new collection.
		/// </summary>
		public CollectionId AddCollection(string name, string description, FilterExpression filter)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.AddCollection(name, description, filter);
			}
		}

		public AdData ListAdData()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ListAdData();
			}
		}

		/// <summary>
		/// Holding the result in a local and returning after the block behaves the same as
		/// returning inside it. The loader is disposed before the caller sees the list.
		/// </summary>
		public IList<TaskInfo> DeleteCvds(IList<PvdId> cvdIds)
		{
			IList<TaskInfo> ret;
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				ret = proxy.RemovePvds(cvdIds);
			}
			return ret;
		}

		/// <summary>
		/// Returns the server's boolean unchanged.
		/// </summary>
		public bool RemoveTask(TaskId taskId)
		{
			bool ret;
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				ret = proxy.RemoveTask(taskId);
			}
			return ret;
		}

		/// <summary>
		/// Pauses every listed task in one server call.
		/// </summary>
		public void PauseTasks(IList<TaskId> taskIds)
		{
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				proxy.PauseTasks(taskIds);
			}
		}

		public void ResumeTasks(IList<TaskId> taskIds)
		{
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				proxy.ResumeTasks(taskIds);
			}
		}

		public void CancelTasks(IList<TaskId> taskIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.CancelTasks(taskIds);
			}
		}

		public IList<TaskInfo> GetTasks(IList<TaskId> taskIds)
		{
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				return proxy.GetTasks(taskIds);
			}
		}

		/// <summary>
		/// Uses one loader per migration task. A failure stops the loop and leaves earlier tasks
		/// applied.
		/// </summary>
		public void ApplyMigrationTasks(IList<TaskId> ids, bool onlyCompleted)
		{
			foreach(var id in ids)
			{
				using (IAdminApiLoader proxy = GetApiProxy())
				{
					proxy.ApplyMigrationTask(id, onlyCompleted);
				}
			}
		}

		/// <summary>
		/// Applies provisioning tasks one at a time, with the same stop-on-first-failure behaviour
		/// as ApplyMigrationTasks.
		/// </summary>
		public void ApplyProvisionTasks(IList<TaskId> ids, bool onlyCompleted)
		{
			foreach(var id in ids)
			{
				using (IAdminApiLoader proxy = GetApiProxy())
				{
					proxy.ApplyProvisionTask(id, onlyCompleted);
				}
			}
		}

		/// <summary>
		/// Wraps the single id in a one-item list for the batch API.
		/// </summary>
		public void AllowWebAccess(long cvdId, bool isAllowed)
		{
			using (var proxy = GetApiProxy())
			{
				var list = new List<PvdId> { new PvdId(cvdId) };
				proxy.AllowWebAccess(list, isAllowed);
			}
		}

		public TaskInfo ArchiveCvds(IList<PvdId> cvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ArchiveCvd(cvdIds);
			}
		}

		/// <summary>
		/// Archives reference CVDs through a separate server call from ArchiveCvds.
		/// </summary>
		public TaskInfo ArchiveReferenceCvds(IList<PvdId> referenceCvdIdsList)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ArchiveReferenceCvd(referenceCvdIdsList);
			}
		}

		/// <summary>
		/// The policy version comes in as text and is parsed by convertToPolicyIdentifier before
		/// any server call. A malformed version therefore throws while the loader is still open,
		/// and the using block disposes it.
		/// </summary>
		public void AssignPolicy(IList<PvdId> cvdIds, int policyId, string policyVersion)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AssignPolicy(cvdIds, convertToPolicyIdentifier(policyId, policyVersion));
			}
		}

		public IList<BaseImageInfo> GetAppLayers(PvdId pvdId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetAppLayers(pvdId);
			}
		}

		public IList<BaseImageInfo> GetAllEligibleAppLayers()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetAllEligibleAppLayers();
			}
		}

		public IList<BaseImageInfo> GetAppLayersForCvds(IList<PvdId> cvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetAppLayersForCvds(cvdIds);
			}
		}

		/// <summary>
		/// Returns layers with their assignment status for the listed CVDs, as the server computes
		/// it.
		/// </summary>
		public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCvds(IList<PvdId> cvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetAppLayersWithAssignStatusForCvds(cvdIds);
			}
		}

		public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCollections(IList<CollectionId> collectionIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetAppLayersWithAssignStatusForCollections(collectionIds);
			}
		}

		/// <summary>
		/// Uses NextCollections. GetCollectionsWithCount below uses a separate server call.
		/// </summary>
		public QueryPage<CollectionInfo> GetCollections(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextCollections(pageProperties);
			}
		}

		public QueryPage<CollectionInfo> GetCollectionsWithCount(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextCollectionsWithCount(pageProperties);
			}
		}

		public void RemoveCollection(CollectionId collectionId)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.RemoveCollection(collectionId);
			}
		}

		public void AllowCollectionNetworkOperations(IList<CollectionId> collectionIds, bool allow)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AllowCollectionNetworkOperations(collectionIds, allow);
			}
		}

		/// <summary>
		/// Always passes true as the second argument, so callers cannot choose it.
		/// </summary>
		public void WakeUpCollection(IList<CollectionId> collectionIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.WakeUpCollection(collectionIds, true);
			}
		}

		public void RestartCollection(IList<CollectionId> collectionIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.RestartCollection(collectionIds);
			}
		}

		/// <summary>
		/// Adds up the server's count for each collection over one loader. A CVD that sits in two
		/// listed collections is counted twice. An empty list gives 0, and Sum throws
		/// OverflowException if the total exceeds int range.
		/// </summary>
		public int GetCvdCount(IList<CollectionId> collectionIds)
		{
			using (var proxy = GetApiProxy())
			{
				return collectionIds.Sum(c => proxy.CountCollectionElements(c));
			}
		}

		/// <summary>
		/// Copies the array into a List for the loader call. The state applies to every listed
		/// volume.
		/// </summary>
		public void SetVolumeUserState(int[] volumeIds, VolumeUserState state)
		{
			using (var proxy = GetApiProxy())
			{
				var ids = volumeIds.ToList();
				proxy.SetVolumeUserState(ids, state);
			}
		}

		/// <summary>
		/// Sends name, path and description unchanged.
		/// </summary>
		public void AddVolume(string name, string path, string description)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AddVolume(name, path, description);
			}
		}

		public void UpdateVolumeInfo(int id, string name, string path, string description)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.UpdateVolumeInfo(id, name, path, description);
			}
		}

		/// <summary>
		/// Mounts all listed volumes in a single call.
		/// </summary>
		public void MountVolumes(int[] volumeIds)
		{
			using (var proxy = GetApiProxy())
			{
				var ids = volumeIds.ToList();
				proxy.MountVolumes(ids);
			}
		}

		public void UnmountVolumes(int[] volumeIds)
		{
			using (var proxy = GetApiProxy())
			{
				var ids = volumeIds.ToList();
				proxy.UnmountVolumes(ids);
			}
		}

		/// <summary>
		/// Uses the ordinary removal call. ForceRemoveVolumes below removes one volume per call.
		/// </summary>
		public void RemoveVolumes(int[] volumeIds)
		{
			using (var proxy = GetApiProxy())
			{
				var ids = volumeIds.ToList();
				proxy.RemoveVolumes(ids);
			}
		}

		/// <summary>
		/// Calls ForceRemoveVolume once per id on the same loader, in array order. An exception
		/// stops the remaining ids.
		/// </summary>
		public void ForceRemoveVolumes(int[] volumeIds)
		{
			using(var proxy = GetApiProxy())
			{
				var ids = volumeIds.ToList();

				ids.ForEach(id => proxy.ForceRemoveVolume(id));
			}
		}

		/// <summary>
		/// Wraps the long id in a PvdId.
		/// </summary>
		public IList<CollectionInfo> GetCvdStaticCollections(long pvdId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ListCvdStaticCollections(new PvdId(pvdId));
			}
		}

		/// <summary>
		/// Converts each long into a PvdId and the collection int into a CollectionId, then makes
		/// one batch call.
		/// </summary>
		public void AddCvdsToCollection(int collectionId, long[] cvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				var ids =
				   cvdIds.Select(cvdId => new PvdId(cvdId)).ToList();

				proxy.AddCvdsToCollection(new CollectionId(collectionId), ids);
			}
		}

		/// <summary>
		/// Mirrors AddCvdsToCollection with the removal call.
		/// </summary>
		public void RemoveCvdsFromCollection(int collectionId, long[] cvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				var ids =
				   cvdIds.Select(cvdId => new PvdId(cvdId)).ToList();

				proxy.RemoveCvdsFromCollection(new CollectionId(collectionId), ids);
			}
		}

		public void AssignCollectionPolicy(CollectionId collectionId, PolicyIdentifier policyIdentifier)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AssignCollectionPolicy(collectionId, policyIdentifier);
			}
		}

		public IList<CollectionInfo> GetCollections(IList<CollectionId> ids)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetCollections(ids);
			}
		}

		/// <summary>
		/// The filter expression is replaced together with the name and description in one call.
		/// </summary>
		public void UpdateCollectionInfo(CollectionId id, string name, string description, FilterExpression filterExpression)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.UpdateCollectionInfo(id, name, description, filterExpression);
			}
		}

		public CeipInfo GetCeipInfo()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetCeipInfo();
			}
		}

		public bool SetCeip(CeipInfo info)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.SetCeip(info);
			}
		}

		/// <summary>
		/// Returns at once and leaves the record to a background call. The caller learns nothing
		/// about whether it succeeded.
		/// </summary>
		public void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info)
		{
			// The delegate targets the private AddCeipRecord, which opens its own loader.
			var f = new Action<string, long?, Dictionary<string, string>>(AddCeipRecord);
			// BeginInvoke runs AddCeipRecord on a thread-pool thread. EndInvoke, passed as the
			// completion callback, ends each call. Impersonation for the record is set up by
			// GetApiProxy on that worker thread, not on the caller's thread.
			f.BeginInvoke(featureName, entityId, info, f.EndInvoke, null);
		}

		public QueryPage<ReportInfo> NextReports(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextReports(pageProperties);
			}
		}

		/// <summary>
		/// Calls the same loader method as NextReports, so both return the same pages for the same
		/// properties.
		/// </summary>
		public QueryPage<ReportInfo> NextWebReportInstances(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextReports(pageProperties);
			}
		}

		/// <summary>
		/// Moves every listed CVD to the one target volume in one call.
		/// </summary>
		public void MoveCvdVolume(IList<PvdId> pvds, int volumeId)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.MoveCvdVolume(pvds, volumeId);
			}
		}

		/// <summary>
		/// Wraps the long id in a PvdId and returns the ReportId of the generated report.
		/// </summary>
		public ReportId GenerateCvdIntegrityReport(string reportName, long cvdId, CvdIntegrityMode integrityMode)
		{
			using (var proxy = GetApiProxy())
			{
				var id = new PvdId(cvdId);
				return proxy.GenerateCvdIntegrityReport(reportName, id, integrityMode);
			}
		}

		/// <summary>
		/// Same inputs as GenerateCvdIntegrityReport, but it calls the web variant and returns a
		/// ScheduleResult.
		/// </summary>
		public ScheduleResult GenerateWebCvdIntegrityReport(string reportName, long cvdId, CvdIntegrityMode integrityMode)
		{
			using (var proxy = GetApiProxy())
			{
				var id = new PvdId(cvdId);
				return proxy.GenerateWebCvdIntegrityReport(reportName, id, integrityMode);
			}
		}

		/// <summary>
		/// Both lists go to the server, which decides how CVDs and collections combine.
		/// </summary>
		public ReportId GenerateDeviceHardwareReport(string reportName, IList<PvdId> pvdIds, IList<CollectionId> collectionIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GenerateDeviceHardwareReport(reportName, pvdIds, collectionIds);
			}
		}

		public ReportData GetScheduleReportData(int reportId, ReportType reportType)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetScheduleReportData(reportId, reportType);
			}
		}

		public ReportData GetReportData(ReportId reportId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetReportData(reportId);
			}
		}

		/// <summary>
		/// The requested format is forwarded, and the content comes back as bytes.
		/// </summary>
		public byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetReportContent(reportId, reportFormat);
			}
		}

		/// <summary>
		/// Reads a config value as text and converts it to T.
		/// </summary>
		public T GetConfigParam<T>(string paramName, T defaultValue)
		{
			using (var proxy = GetApiProxy())
			{
				string val = proxy.GetConfigParam(paramName);

				// For any T other than string, a null or empty value returns defaultValue. For
				// string, defaultValue is never used and the raw value is converted as it is.
				if (string.IsNullOrEmpty(val) && typeof(T) != typeof(string))
				{
					return defaultValue;
				}

				// Conversion runs while the loader is still open, so its failure also ends in
				// disposal of the loader.
				return TConverter.ChangeType<T>(val);
			}
		}

		public MachineInventory GetBiMachineInventory(ImageIdentifier biIdentifier)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetBiMachineInventory(biIdentifier);
			}
		}

		public IList<LicenseKey> GetBiLicenseKeys(ImageIdentifier biIdentifier)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetBiLicenseKeys(biIdentifier);
			}
		}

		/// <summary>
		/// Casts each server result to ValidationResult and copies the results into a new list,
		/// keeping their order.
		/// </summary>
		public IList<ValidationResult> ValidateBiAssignmentForDevice(IList<ContainerId> containerIds, ImageIdentifier biIdentifier,
			IList<ImageIdentifier> layerIdentifiers)
		{
			using (var proxy = GetApiProxy())
			{
				IList<AssignmentCompatibilityValidationResult> results = proxy.ValidateBiAssignmentForDevice(containerIds, biIdentifier, layerIdentifiers);
				IList<ValidationResult> convertedResults =
					results.Select(assignmentCompatibilityValidationResult => (ValidationResult) assignmentCompatibilityValidationResult).ToList();
				return convertedResults;
			}
		}

		public void UpdateBaseImageInfo(ImageIdentifier imageIdentifier, string name, string description)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.UpdateBaseImageInfo(imageIdentifier, name, description);
			}
		}

		public void SetDriverLibraryForReference(IList<PvdId> referenceCvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.SetDriverLibraryForReference(referenceCvdIds);
			}
		}

		/// <summary>
		/// mcleanup moves ahead of the pvdIds list in the loader call.
		/// </summary>
		public TaskInfo EnforceBaseImageToReference(IList<PvdId> targetReferencePvdIds, List<PvdId> pvdIds, bool mcleanup)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.EnforceBaseImageToReference(targetReferencePvdIds, mcleanup, pvdIds);
			}
		}

		/// <summary>
		/// Parses the version text the same way AssignPolicy does, then calls the reference
		/// variant.
		/// </summary>
		public void AssignPolicyToReference(IList<PvdId> referenceCvdIdsList, int policyId, string policyVersion)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AssignPolicyToReference(referenceCvdIdsList, convertToPolicyIdentifier(policyId, policyVersion));
			}
		}

		/// <summary>
		/// Returns the server's result under the wider IEnumerable type.
		/// </summary>
		public IEnumerable<TaskInfo> DeleteReferenceCvds(IList<PvdId> referenceCvdIdsList)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.RemoveReferencePvds(referenceCvdIdsList);
			}
		}

		public AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateStartAppLayerCapture(deviceId);
			}
		}

		/// <summary>
		/// The public name differs from the loader call, ValidateBiWithAppLayersProvisioning.
		/// </summary>
		public IList<AssignmentCompatibilityValidationResult> ValidateEndpointProvisioning(IList<ContainerId> deviceIds,
			ImageIdentifier layerIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.ValidateBiWithAppLayersProvisioning(deviceIds, layerIdentifier, appLayerIdentifiers, domainInfo);
			}
		}

		/// <summary>
		/// Validates layer-group provisioning through ValidateLayerGroupProvisioning.
		/// </summary>
		public IList<AssignmentCompatibilityValidationResult> ValidateSelfEndpointProvisioning(IList<ContainerId> deviceIds, LayerGroupId layerGroupId,
			ImageIdentifier layerIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateLayerGroupProvisioning(deviceIds, layerGroupId, layerIdentifier, appLayerIdentifiers, domainInfo);
			}
		}

		/// <summary>
		/// The dictionary pairs each CVD with its target domain and is forwarded as it is.
		/// </summary>
		public IList<AssignmentCompatibilityValidationResult> ValidateMigration(IDictionary<PvdId, DomainInfo> migrationPairs,
			ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.ValidateMigration(migrationPairs, biIdentifier, appLayerIdentifiers);
			}
		}

		/// <summary>
		/// downloadOnly defaults to false. All arguments go to BaseWithAppLayersProvisioning in the
		/// same order.
		/// </summary>
		public TaskInfo ProvisionEndpoint(IList<ContainerId> deviceIds, IList<ContainerId> blocked, ImageIdentifier layerIdentifier, IList<ImageIdentifier> appLayerIdentifiers,
			PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.BaseWithAppLayersProvisioning(deviceIds, blocked, layerIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId, downloadOnly);
			}
		}

		/// <summary>
		/// The self-provisioning counterpart of ProvisionEndpoint. It calls LayerGroupProvisioning
		/// and takes no download-only option.
		/// </summary>
		public TaskInfo SelfProvisionEndpoint(IList<ContainerId> deviceIds, IList<ContainerId> blocked, LayerGroupId layerGroupId, ImageIdentifier layerIdentifier,
			IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.LayerGroupProvisioning(deviceIds, blocked, layerGroupId, layerIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId);
			}
		}

		public QueryPage<CvdMigrationDownloadStatusInfo> NextCvdsMigrationDownloadOnlyStatuses(PageProperties pageProperties)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.NextCvdsMigrationDownloadOnlyStatuses(pageProperties);
			}
		}

		/// <summary>
		/// downloadOnly defaults to false when the caller leaves it out.
		/// </summary>
		public TaskInfo AssignBi(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier, bool downloadOnly = false)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.AssignBi(ids, blocked, biIdentifier, downloadOnly);
			}
		}

		public TaskInfo AssignBiToReference(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.AssignBiToReference(ids, blocked, biIdentifier);
			}
		}

		/// <summary>
		/// The add and remove lists are forwarded as separate arguments, together with the blocked
		/// CVDs.
		/// </summary>
		public TaskInfo UpdateAppLayers(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> identifierAdd, IList<ImageIdentifier> identifierRemove, bool downloadOnly)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.UpdateAppLayers(ids, blocked, identifierAdd, identifierRemove, downloadOnly);
			}
		}

		public TaskInfo UpdateAppLayersToReference(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> identifierAdd, IList<ImageIdentifier> identifierRemove)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.UpdateAppLayersToReference(ids, blocked, identifierAdd, identifierRemove);
			}
		}

		/// <summary>
		/// Splits text such as "3.1" on dots into major and minor parts. "3.1" gives
		/// ImageVersion(3, 1), and any part after the second, as in "3.1.7", is ignored.
		/// </summary>
		private PolicyIdentifier convertToPolicyIdentifier(int policyId, string policyVersion)
		{
			// A version with no dot, such as "3", yields a single part, so reading str[1] throws
			// IndexOutOfRangeException.
			var str = policyVersion.Split('.');
			// int.Parse throws FormatException on non-numeric parts such as "a.b". A null
			// policyVersion throws earlier, at Split.
			return new PolicyIdentifier(policyId, new ImageVersion(int.Parse(str[0]), int.Parse(str[1])));
		}

		public IList<LicenseKey> GetLicenseKeysFromCharacteristicsIfExist(ContainerId containerId, ImageIdentifier previousBiVersion)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetLicenseKeysFromCharacteristicsIfExist(containerId, previousBiVersion);
			}
		}

		/// <summary>
		/// Runs on the background thread started by CeipRecord, with its own loader and
		/// impersonation.
		/// </summary>
		private void AddCeipRecord(string featureName, long? entityId, Dictionary<string, string> info)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.CeipRecord(featureName, entityId, info);
			}
		}

		/// <summary>
		/// The migration pairs, CVD ids and layer identifiers go to Migrate unchanged.
		/// </summary>
		public TaskInfo Migrate(List<CvdIdDomainInfoPair> migrationPairs, List<PvdId> pvdIds, ImageIdentifier layerIdentifier,
			IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.Migrate(migrationPairs, pvdIds, layerIdentifier, appLayerIdentifiers, downloadOnly);
			}
		}

		/// <summary>
		/// Only the changed keys are sent, and the server applies them to the given layer.
		/// </summary>
		public void SetBiLicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> changedKeys)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.SetBiLicenseKeys(biIdentifier, changedKeys);
			}
		}

		public ContainerInfo GetContainerInfo(ContainerId containerId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetContainerInfo(containerId);
			}
		}

		/// <summary>
		/// downloadOnly changes which assignment kind the server validates for.
		/// </summary>
		public IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier,
			IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.ValidateLayersAssignment(pvds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly);
			}
		}

		/// <summary>
		/// The public name differs from the loader call, ListFolders.
		/// </summary>
		public IEnumerable<FolderInfo> ListDriversFolders(FolderId folderId)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.ListFolders(folderId);
			}
		}

		public QueryPage<DriverInfo> NextDrivers(PageProperties pp)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.NextDrivers(pp);
			}
		}

		public QueryPage<ProfileInfo> NextProfiles(PageProperties pp)
		{
			using(var proxy = GetApiProxy())
			{
				return proxy.NextProfiles(pp);
			}
		}

		public QueryPage<DriverInfo> NextFolderDrivers(FolderId folderId, PageProperties pp)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextFolderDrivers(folderId, pp);
			}
		}

		public DriverInfo GetDriverInfo(DriverId driverId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetDriverInfo(driverId);
			}
		}

		/// <summary>
		/// Returns nothing. Any rejection reaches the caller only as an exception from the server
		/// call.
		/// </summary>
		public void ValidateFolderName(string name, FolderId parentFolder)
		{
			using(var proxy = GetApiProxy())
			{
				proxy.ValidateFolderName(name, parentFolder);
			}
		}

		public FolderId AddFolder(string name, FolderId parentFolder)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.AddFolder(name, parentFolder);
			}
		}

		/// <summary>
		/// Returns the server's boolean unchanged.
		/// </summary>
		public bool RemoveFolder(FolderId folderId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.RemoveFolder(folderId);
			}
		}

		public void RenameFolder(FolderId folderId, string name)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.RenameFolder(folderId, name);
			}
		}

		public IList<FolderInfo> ListAllFolders()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ListAllFolders();
			}
		}

		public void DeleteDrivers(IList<DriverId> ids)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.DeleteDrivers(ids);
			}
		}

		public void RemoveProfiles(IList<ProfileId> ids)
		{
			using(var proxy = GetApiProxy())
			{
				proxy.RemoveProfiles(ids);
			}
		}

		public void SetDriverEnabled(IList<DriverId> driverIds, bool enabled)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.SetDriverEnabled(driverIds, enabled);
			}
		}

		public void AddDriversToFolder(FolderId folderId, IList<DriverId> drivers)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AddDriversToFolder(folderId, drivers);
			}
		}

		/// <summary>
		/// Passes the UNC path to the server as given. keepFolderStructure is forwarded and not
		/// interpreted here.
		/// </summary>
		public void ImportDrivers(string uncPath, FolderId folderId, bool keepFolderStructure)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.ImportDrivers(uncPath, folderId, keepFolderStructure);
			}
		}

		public void RemoveDriversFromFolder(FolderId folderId, IList<DriverId> drivers)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.RemoveDriversFromFolder(folderId, drivers);
			}
		}

		public IList<BaseImageAssignedInfo> GetBiAssignedStatus(List<PvdId> cvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetBiAssignedStatus(cvdIds);
			}
		}

		public IList<FolderInfo> GetProfileFolders(ProfileId profileId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ListProfileFolders(profileId);
			}
		}

		/// <summary>
		/// Sends name, description, filter and folders taken from the profile. Its ProfileId is not
		/// sent.
		/// </summary>
		public void AddProfile(ProfileInfo profile, IList<FolderId> folders)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.AddProfile(profile.Name, profile.Description, profile.Filter, folders);
			}
		}

		/// <summary>
		/// Makes three separate calls on one loader, in order: info, then filter, then folders. If
		/// a later call throws, the earlier ones are not undone here.
		/// </summary>
		public void EditProfile(ProfileInfo profile, IList<FolderId> folders)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.UpdateProfileInfo(profile.ProfileId, profile.Name, profile.Description);
				proxy.UpdateProfileFilter(profile.ProfileId, profile.Filter);
				proxy.UpdateProfileFolders(profile.ProfileId, folders);
			}
		}

		/// <summary>
		/// Returns the container's info as the server reports it after the request.
		/// </summary>
		public ContainerInfo ForceUpload(ContainerId containerId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ForceUpload(containerId);
			}
		}

		public ContainerInfo ForceUploadReference(ContainerId containerId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ForceUploadReference(containerId);
			}
		}

		public TaskInfo MoveServiceFiles(int volumeId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.MoveServiceFiles(volumeId);
			}
		}

		public IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetSubnetBandwidthLimits();
			}
		}

		/// <summary>
		/// The full list of limits goes in one call.
		/// </summary>
		public void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.UpdateSubnetBandwidthLimits(limits);
			}
		}

		public void RebuildLocalCache(IList<ContainerId> containerIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.RebuildLocalCache(containerIds);
			}
		}

		public void PauseBranchReflector(IList<ContainerId> containerIds, bool paused)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.PauseBranchReflector(containerIds, paused);
			}
		}

		public void EnableBranchReflector(IList<ContainerId> containerIds, bool enabled)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.EnableBranchReflector(containerIds, enabled);
			}
		}

		/// <summary>
		/// All branch reflector settings, including the subnet array and cache drive, are forwarded
		/// unchanged.
		/// </summary>
		public void ConfigureBranchReflector(ContainerId id, int connections, int cacheSizeInMb, string[] subnets, string cacheDrive)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.ConfigureBranchReflector(id, connections, cacheSizeInMb, subnets, cacheDrive);
			}
		}

		public string[] GetBranchReflectorSubnets(ContainerId containerId)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetBranchReflectorSubnets(containerId);
			}
		}

		public QueryPage<ServerNode> NextServers(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextServers(pageProperties);
			}
		}

		/// <summary>
		/// The public name differs from the loader call, NextManagementServerNodes.
		/// </summary>
		public QueryPage<CombinedMgmtNode> NextMongoServerNodes(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextManagementServerNodes(pageProperties);
			}
		}

		public QueryPage<GatewayServerNode> NextGatewayServers(PageProperties pageProperties)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.NextGatewayServers(pageProperties);
			}
		}

		public void RemoveGatewayServers(IList<int> gatewayServerIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.RemoveGatewayServers(gatewayServerIds);
			}
		}

		/// <summary>
		/// The password travels only as an argument to the server call and is not kept on this
		/// object.
		/// </summary>
		public IList<ValidationProblem> ValidateDomainCredentials(string user, string password)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ValidateDomainCredentials(user, password);
			}
		}

		/// <summary>
		/// Applies the settings with two calls, then reads the server back. The returned node
		/// reflects what the server stored, not the object passed in.
		/// </summary>
		public ServerNode ConfigureServer(ServerNode serverNode)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.SetMaxConnections(serverNode.ID, serverNode.MaxConnections);
				// The certificate subject and issuer are sent only when SSL transport is on.
				// Otherwise both go as null, whatever the node holds.
				proxy.SetSslParameters(serverNode.ID,
									   serverNode.UseSslTransport,
									   serverNode.BindPort,
									   serverNode.UseSslTransport ? serverNode.CertificateSubjectName : null,
									   serverNode.UseSslTransport ? serverNode.CertificateIssuerName : null);

				// Reads back by the node's ID and takes the first entry of the one-item result.
				return proxy.GetServers(new List<long> {serverNode.ID})[0];
			}
		}

		public void RemoveServers(IList<int> serverIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.RemoveServers(serverIds);
			}
		}

		/// <summary>
		/// Starts or stops all listed servers in one call, then reads them back.
		/// </summary>
		public IList<ServerNode> StartStopServers(List<int> serverIds, bool start)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.StartStopServer(serverIds, start);

			    // Widens each int id to long, because GetServers takes a List<long>.
			    var servers = proxy.GetServers(serverIds.Select(x => (long) x).ToList());

				return servers;
			}
		}

		/// <summary>
		/// Stores the gateway settings, then returns the node as the server now holds it.
		/// </summary>
		public GatewayServerNode ConfigureGateway(GatewayServerNode node)
		{
			using (var proxy = GetApiProxy())
			{
				string error;
				// The server reports failure through its return value plus an out message, not
				// through an exception.
				var ok = proxy.ConfigureGatewayServer(node, out error);

				if (!ok)
				{
					// Turns a false result into a plain Exception that carries the server's
					// message.
					throw new Exception(error);
				}

				// Runs only after a successful configuration and takes the first entry of the
				// one-item lookup.
				var server = proxy.GetGatewayServers(new List<long> {node.ID})[0];

				return server;
			}
		}

		public UsmtInfo GetUsmtInfo(OSVersion osVersion)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetUsmtInfo(osVersion);
			}
		}

		/// <summary>
		/// Returns the int that the other Usmt methods take as sessionId.
		/// </summary>
		public int UsmtStartImport()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.UsmtStartImport();
			}
		}

		/// <summary>
		/// Each Usmt method opens its own loader, so on this side only the integer ids passed in
		/// link one call to the next.
		/// </summary>
		public int UsmtOpenFile(int sessionId, string path, byte[] data, bool isLast)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.UsmtOpenFile(sessionId, path, data, isLast);
			}
		}

		/// <summary>
		/// isLast is forwarded with each chunk of data.
		/// </summary>
		public void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.UsmtTransferFileData(sessionId, fileId, data, isLast);
			}
		}

		public void UsmtFinishImport(int sessionId)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.UsmtFinishImport(sessionId);
			}
		}

		public void UsmtCancelImport(int sessionId)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.UsmtCancelImport(sessionId);
			}
		}

		/// <summary>
		/// The PvdId overload returns a plain count. The TaskId overload below calls a separate
		/// server method and returns an ApplyLayersTaskData.
		/// </summary>
		public int GetNumberOfCvdsWithOngoingAssignmentsCount(IList<PvdId> cvdIds)
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.GetNumberOfCvdsWithOngoingAssignmentsCount(cvdIds);
			}
		}

		public ApplyLayersTaskData GetNumberOfCvdsWithOngoingAssignmentsCount(IList<TaskId> taskIds)
		{
			using (IAdminApiLoader proxy = GetApiProxy())
			{
				return proxy.GetNumberOfCvdsWithOngoingAssignmentsCountForTasks(taskIds);
			}
		}

		/// <summary>
		/// Only a null result falls back to defaultValue. An empty string goes to the converter,
		/// unlike in GetConfigParam.
		/// </summary>
		public T GetUserPreferenceParam<T>(string key, T defaultValue)
		{
			using (var proxy = GetApiProxy())
			{
				var result = proxy.GetUserPreferenceParam(key);
				if (result != null)
				{
					return TConverter.ChangeType<T>(result);
				}

				return defaultValue;
			}
		}

		/// <summary>
		/// The value is stored as text. GetUserPreferenceParam converts it on the way back.
		/// </summary>
		public void SetUserPreferenceParam(string key, string value)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.SetUserPreferenceParam(key, value);
			}
		}

		public string ManagementHighAvailabilityWarningMessage()
		{
			using (var proxy = GetApiProxy())
			{
				return proxy.ManagementHighAvailabilityWarningMessage();
			}
		}

		/// <summary>
		/// The server is chosen by id and the new path is sent as given.
		/// </summary>
		public void MoveSis2Data(int serverId, string newVolumePath)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.MoveSis2Data(serverId, newVolumePath);
			}
		}

		/// <summary>
		/// Makes two calls on one loader: the containers are rejected first and then removed. If
		/// the rejection throws, removal does not run.
		/// </summary>
		public void DeleteContainers(IList<ContainerId> containerIds)
		{
			using (var proxy = GetApiProxy())
			{
				proxy.RejectContainers(containerIds);
				proxy.RemoveContainers(containerIds);
			}
		}
	}
}
