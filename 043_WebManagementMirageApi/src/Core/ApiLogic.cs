/*
 * Serves the management API's calls as static methods on top of a management server connection.
 * Each public method logs the caller's user name, IP and session, checks any batch array against a
 * configured size limit, then opens an admin API connection through Get. Queries turn the caller's
 * QueryDefinition filter into a filter expression, fetch one page, and convert it back to a
 * QueryResult. Batch methods hand their ids to an operation object that returns a BatchResult. The
 * static ApiEnvironment and UserEnvironment are shared by every call and must be assigned before
 * any method runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web;

using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Porting.Methods;
using Web.Management.MirageApi.Query;
using Web.Management.MirageApi.Types;

namespace Web.Management.MirageApi.Core
{
	/// <summary>
	/// Stateless apart from the static environment properties and logger, so every method may be
	/// called from any request once those properties are set.
	/// </summary>
	public class ApiLogic
	{
		/// <summary>
		/// Read once when the type is first used, defaulting to 500 when the config key is absent.
		/// LimitBatchOperation rejects any batch array longer than this value.
		/// </summary>
		public static readonly int BatchOperationLimit = ConfigurationManagerUtils.GetConfigInt("BatchOperationMaximum", 500);

		/// <summary>
		/// The logger is keyed to ApiApplication rather than this class, so these messages appear
		/// under that logger's category.
		/// </summary>
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(ApiApplication));
		#region properties

		/// <summary>
		/// Only settable from outside. Static and shared by all callers; if it is not assigned,
		/// every method that opens a connection or touches WebEnvironment throws
		/// NullReferenceException.
		/// </summary>
		public static IApiEnvironment ApiEnvironment { private get; set; }
		/// <summary>
		/// Supplies the user name, remote IP and session id that every method writes to the log, so
		/// it must be assigned before the first call as well.
		/// </summary>
		public static IUserEnvironment UserEnvironment { private get; set; }

		#endregion

		#region login/logout

		/// <summary>
		/// Delegates the credential check to WebEnvironment.Login, passing false for its third
		/// argument. On failure it throws a typed FaultException&lt;InvalidLogin&gt; carrying the
		/// server's message, so service clients receive a declared fault rather than a generic
		/// error.
		/// </summary>
		public static void Login(string username, string password)
		{
			string message;
			bool succeed = ApiEnvironment.WebEnvironment.Login(username, password, false, out message);
			if (!succeed)
			{
				logger.ErrorFormat("login failed for user \"{0}\" from ip {1}, error: {2}", username, UserEnvironment.GetRemoteIpAddress(), message);
				throw new FaultException<InvalidLogin>(new InvalidLogin(message), message);
			}

			// The success log reads the user name from UserEnvironment rather than the username
			// argument, so it records the name the session now holds.
			logger.InfoFormat("login succeed for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
		}

		/// <summary>
		/// Writes the log entry before calling Logout, while the session's user name and id can
		/// still be read.
		/// </summary>
		public static void Logout()
		{
			logger.InfoFormat("login out for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			ApiEnvironment.WebEnvironment.Logout();
		}

		/// <summary>
		/// Its only effect is the GetSessionData call, whose return value is discarded; any failure
		/// comes from that call.
		/// </summary>
		public static void VerifyUserLoggedIn()
		{
			ApiEnvironment.WebEnvironment.GetSessionData();
		}

		public static void CloseSession(string sessionId)
		{
			ApiEnvironment.WebEnvironment.CloseSession(sessionId);
		}

		#endregion

		#region common queries

		/// <summary>
		/// Opens one connection, binds pageGetter to it, and lets QueryUtil.BringPage fetch the
		/// page number in query.Page with the given sort and page size, which defaults to
		/// Constants.PageSizeDefault. TypesConverter then turns the typed page into the untyped
		/// QueryResult the API returns.
		/// </summary>
		private static QueryResult RunQuery<TA>(QueryDefinition query, Func<IAdminApi, PageProperties, QueryPage<TA>> pageGetter, SortDescription sort = null, int pageSize = Constants.PageSizeDefault) 
			where TA : class
		{
			var filterExpression = TypesConverter.ToFilterExpression(query.Filter);
			// The lambda captures api, so BringPage only sees a function from page properties to a
			// page and never handles the connection itself.
			var queryPage = Get(api => QueryUtil.BringPage(p => pageGetter(api, p), filterExpression, query.Page, sort, null, pageSize));

			return TypesConverter.ParseQueryPage(queryPage);
		}

		#endregion

		#region Volume

		public static QueryResult Volume_Query(QueryDefinition query)
		{
			logger.DebugFormat("Volume_Query for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			var queryResult = RunQuery(query, (a, p) => a.NextVolumes(p));
			logger.DebugFormat("Volume_Query receives response from management server");
			return queryResult;
		}

		#endregion

		#region Pending Device

		public static QueryResult PendingDevice_Query(QueryDefinition query) 
		{
			logger.DebugFormat("PendingDevice_Query for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			var queryResult = RunQuery(query, (a, p) => a.NextContainers(Ralsalia.Common.ContainerType.Pending, p));
  logger.DebugFormat("PendingDevice_Query receives response from management server");
  return queryResult;
		}

		/// <summary>
		/// Reuses Cvd_Query with an equality filter on CVD_ID and page 1. An empty result throws
		/// ArgumentException. Otherwise the first element is returned through an "as" cast, which
		/// gives null if that element is not CvdDetails.
		/// </summary>
		public static CvdDetails Cvd_Get(Id id)
		{
			logger.DebugFormat("Cvd_Get for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			var queryDef = new QueryDefinition
			{
				Filter = new QueryFilterEquals { Field = FilterField.CVD_ID, Value = id },
				Page = 1
			};

			var queryResult = (QueryResult) Cvd_Query(queryDef);

			if (queryResult.Elements.Length == 0)
			{
				throw new ArgumentException(Strings.NoCvdId);
			}

			return queryResult.Elements[0] as CvdDetails;
		}

		public static QueryResult Cvd_Query(QueryDefinition query)
		{
			logger.DebugFormat("Cvd_Query for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			var queryResult = Get(delegate(IAdminApi api)
			                                            	{
			                                            		return CvdQuery(api, query, CvdQueryAssignmentStatus.NotUse);
			                                            	});
			return queryResult;
		}

		/// <summary>
		/// Shared by the CVD and the obsolete migration queries. It fetches one page of up to 200
		/// CVD app-layer rows and then attaches recent client events to each CVD on that page, all
		/// over the one connection the caller opened.
		/// </summary>
		private static QueryResult CvdQuery(IAdminApi api, QueryDefinition query, CvdQueryAssignmentStatus assignmentStatus)
		{
			var filterExpression = TypesConverter.ToFilterExpression(query.Filter);

			// Only Downloading and Done add a filter. Their enum numbers become the filter value:
			// Downloading ANDs "assignment status = 1" with the caller's filter. NotUse leaves the
			// filter unchanged.
			if (assignmentStatus == CvdQueryAssignmentStatus.Downloading || assignmentStatus == CvdQueryAssignmentStatus.Done)
			{
				FilterDescription filterDesc = new CvdAssignmentStatusFilterDescription(QueryFilterOperator.Eq, (int)assignmentStatus);
				filterExpression = FilterExpressions.And(new List<FilterDescription> { filterDesc },
				                                         new List<FilterExpression> { filterExpression });
			}

			var queryPage = QueryUtil.BringPage(api.NextCvdAppLayers, filterExpression, query.Page, null, null, 200);
			logger.DebugFormat("CvdQuery receives response from management server");
			var queryResult = TypesConverter.ParseQueryPage(queryPage);
			// An empty page returns at once, so Get_Event never runs with an empty id list.
			if (queryResult.Elements.Length == 0)
			{
				return queryResult;
			}

			var cvds = queryResult.Elements.Cast<CvdDetails>().ToArray();

			// Ids are boxed to object because the In filter in Get_Event takes an object array.
			var events = Get_Event(api, cvds.Select(cvd => (object)cvd.Id.IdValue).ToArray());

			foreach (var cvd in cvds)
			{
				// Get_Event sorts each batch of events newest first, and all events for one CVD
				// come from the same batch. Take(10) therefore keeps that CVD's ten most recent
				// events.
				cvd.ClientEvents = events.Where(e => e.CvdId.IdValue == cvd.Id.IdValue).Take(10).ToArray();
			}

			return queryResult;
		}

		#endregion

		#region Policy

		public static QueryResult Policy_Query(QueryDefinition query)
		{
			logger.DebugFormat("Policy_Query for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			var queryResult = RunQuery(query, (a, p) => a.NextPolicies(p));
			logger.DebugFormat("Policy_Query receives response from management server");
			return queryResult;
		}

		#endregion

		#region OsMigration

		/// <summary>
		/// Filters on assignment status 1 (Downloading) through CvdQuery, which also attaches
		/// client events.
		/// </summary>
		[Obsolete]
		public static QueryResult OsMigration_QueryDownloadOnlyInProgress(QueryDefinition query)
		{
			logger.DebugFormat("OsMigration_QueryDownloadOnlyInProgress for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			var queryResult = Get(delegate(IAdminApi api)
			{
				return CvdQuery(api, query, CvdQueryAssignmentStatus.Downloading);
			});

			return queryResult;
		}

		/// <summary>
		/// Same as the method above, but filters on assignment status 3 (Done).
		/// </summary>
		[Obsolete]
		public static QueryResult OsMigration_QueryDownloadOnlyCompleted(QueryDefinition query)
		{
			logger.DebugFormat("OsMigration_QueryDownloadOnlyCompleted for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			var queryResult = Get(delegate(IAdminApi api)
			{
				return CvdQuery(api, query, CvdQueryAssignmentStatus.Done);
			});

			return queryResult;
		}

		public static QueryResult OsMigrationCvd_QueryDownloadOnly(QueryDefinition query)
		{
			logger.DebugFormat("MigrationCvd_QueryDownloadOnly for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());

			var queryResult = Get(delegate(IAdminApi api)
			{
				return DownloadOnlyMigrationQuery(api, query);
			});

			return queryResult;
		}

		/// <summary>
		/// Sorts by CVD id ascending so page numbers map to a stable order. Pages hold 200 rows,
		/// ignoring Constants.PageSizeDefault.
		/// </summary>
		private static QueryResult DownloadOnlyMigrationQuery(IAdminApi api, QueryDefinition query)
		{
			var filterExpression = TypesConverter.ToFilterExpression(query.Filter);

			SortDescription sortDescription = new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING);
			var queryPage = QueryUtil.BringPage(api.NextCvdsMigrationDownloadOnlyStatuses, filterExpression, query.Page, sortDescription, null, 200);

			return TypesConverter.ParseQueryPage(queryPage);
		}

		public static BatchResult OsMigration_ApplyDownloadOnlyMigration(Id[] cvdIds)
		{
			logger.DebugFormat("OsMigration_ApplyDownloadOnlyMigration for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			// The size check runs before a connection is opened, so an oversized request fails
			// without contacting the server.
			LimitBatchOperation(cvdIds, "cvdIds");
			var result = Get(delegate(IAdminApi api)
			{
				var apply = new Migration(api);
				return apply.ApplyDownloadOnlyMigration(cvdIds);
			});
			return result;
		}
		#endregion

		#region Pending Device

		/// <summary>
		/// A null deviceIds array passes the limit check, because LimitBatchOperation only rejects
		/// arrays that are too long.
		/// </summary>
		public static BatchResult PendingDevice_CreateNewCvd(Id[] deviceIds, ImageId policyId, Id volumeId)
		{
			logger.DebugFormat("PendingDevice_CreateNewCvd for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(deviceIds, "deviceIds");

			return Get(delegate(IAdminApi a)
			{
				var op = new PendingDeviceCentralize(a);
				return op.DoCentralization(deviceIds, policyId, volumeId);
			});
		}
		#endregion

		#region Base Layers

		public static QueryResult BaseLayer_Query(QueryDefinition query)
		{
			logger.DebugFormat("BaseLayer_Query for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			return LayerQuery(query, LayerType.Base);
		}

		#endregion

		#region App Layers

		public static QueryResult AppLayer_Query(QueryDefinition query)
		{
			logger.DebugFormat("AppLayer_Query for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			return LayerQuery(query, LayerType.App);
		}

		/// <summary>
		/// Changes the caller's QueryDefinition in place. For LayerType.App with an existing
		/// filter, the result is And[layer type = (int)App, original filter]; with no filter, only
		/// the layer-type equality is used. Both layer kinds then come from the same NextBIs
		/// listing.
		/// </summary>
		private static QueryResult LayerQuery(QueryDefinition query, LayerType type)
		{
			if (query.Filter != null)
			{
				query.Filter = new QueryFilterAnd
				{
					Filters = new[]
					{
						new QueryFilterEquals
						{
							Field = FilterField.BASE_IMAGE_LAYER_TYPE,
							Value = (int) type
						},
						query.Filter
					}
				};
			}
			else
			{
				query.Filter = new QueryFilterEquals
				{
					Field = FilterField.BASE_IMAGE_LAYER_TYPE,
					Value = (int) type
				};
			}

			var queryResult = RunQuery(query, (a, p) => a.NextBIs(p));
   logger.DebugFormat("LayerQuery receives response from management server");
   return queryResult;
		}

		#endregion

		#region Cvd_Event

		/// <summary>
		/// Fetches CLIENT_PROGRESS and JOIN_DOMAIN events for the given CVDs, newest first, in
		/// chunks of 500 ids. For example, 1200 ids take three passes of 500, 500 and 200. Each
		/// pass reads at most 10 pages of 1000 events.
		/// </summary>
		private static ClientEvent[] Get_Event(IAdminApi api, object[] cvdIds)
		{
			var events = new List<ClientEvent>();

			var sort = new SortDescription(ElementProperties.EVENT_LASTDATE, ElementsOrder.DESCENDING);

			var eventTypeFilter = FilterExpressions.Or(
				new FilterDescription(ElementProperties.EVENT_TYPE, QueryFilterOperator.Eq, (long) ClientEventType.CLIENT_PROGRESS),
				new FilterDescription(ElementProperties.EVENT_TYPE, QueryFilterOperator.Eq, (long) ClientEventType.JOIN_DOMAIN)
				);

			// The do/while always runs once; CvdQuery's early return keeps the id list from being
			// empty here.
			do
			{
				var currentIds = cvdIds.Take(500).ToArray();

				FilterExpression[] filters =
				{
					eventTypeFilter,
					FilterExpressions.Single(new FilterDescription(ElementProperties.EVENT_CVD_ID, QueryFilterOperator.In, currentIds))
				};

				bool stoppedDueToLimit;
				// An empty description list is passed, so the And joins only the two expressions:
				// the event-type OR and the CVD id In filter.
				var eventsPage = QueryUtil.BringPages(api.NextEvents, FilterExpressions.And(new FilterDescription[0], filters), out stoppedDueToLimit, sort, null, 1000, 10);
				logger.DebugFormat("Get_Event receives response from management server");
				events.AddRange(eventsPage.Select(TypesConverter.ParseEvent));

				// When one pass reaches the 10 x 1000 cap, the loop stops and the remaining id
				// chunks are not queried. Events already collected are still returned.
				if (stoppedDueToLimit)
				{
					logger.Warn("Get more than 10000 events, will not try to retrive more events");
					break;
				}

				// Drops the ids just queried; the loop ends when none remain.
				cvdIds = cvdIds.Skip(500).ToArray();
			} while (cvdIds.Length > 0);

			return events.ToArray();
		}
		#endregion

		#region Migration

		/// <summary>
		/// Argument validation beyond the batch-size check is left to Migration.DoMigration.
		/// </summary>
		public static BatchResult OsMigrate(MigrationTarget[] migrationTargets, ImageId baseLayerId, ImageId[] appLayerIds, bool ignoreWarnings, bool downloadOnly)
		{
			logger.DebugFormat("OsMigrate for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(migrationTargets, "migrationTargets");
			var result = Get(delegate(IAdminApi api)
			                                           	{
															Migration migration = new Migration(api);
			                                           		return migration.DoMigration(migrationTargets, baseLayerId, appLayerIds, ignoreWarnings, downloadOnly);
			                                           	});
			return result;
		}

		#endregion

		#region Cvd_ApplyPolicy

		/// <summary>
		/// Like the other batch methods: size check first, then one connection for the whole
		/// operation object's work.
		/// </summary>
		public static BatchResult Cvd_ApplyPolicy(Id[] cvdIds, ImageId policyId)
		{
			logger.DebugFormat("Cvd_ApplyPolicy for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(cvdIds, "cvdIds");
			var result = Get(delegate(IAdminApi api)
			{

				var apply = new CvdApplyPolicy(api);
				return apply.DoWork(cvdIds, policyId);
			});
			return result;
		}

		#endregion

		#region Cvd_Archive

		public static BatchResult Cvd_Archive(Id[] cvdIds)
		{
			logger.DebugFormat("Cvd_Archive for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(cvdIds, "cvdIds");
			var result = Get(delegate(IAdminApi api)
			{
				var archive = new CvdArchive(api);
				return archive.DoArchive(cvdIds);
			});
			return result;
		}

		#endregion

		#region Cvd_Delete

		public static BatchResult Cvd_Delete(Id[] cvdIds)
		{
			logger.DebugFormat("Cvd_Delete for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(cvdIds, "cvdIds");
			var result = Get(delegate(IAdminApi api)
			{
				var archive = new CvdDelete(api);
				return archive.DoDelete(cvdIds);
			});
			return result;
		}

		#endregion

		#region Cvd_Sync

		public static BatchResult Cvd_Sync(Id[] cvdIds)
		{
			logger.DebugFormat("Cvd_Sync for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(cvdIds, "cvdIds");
			var result = Get(delegate(IAdminApi api)
			{
				var archive = new CvdSync(api);
				return archive.DoSync(cvdIds);
			});
			return result;
		}

		#endregion

		#region Collection Query

		/// <summary>
		/// Uses RunQuery's default page size and no sort.
		/// </summary>
		public static QueryResult Collection_Query(QueryDefinition query)
		{
			logger.DebugFormat("Collection_Query for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			return RunQuery(query, (a, p) => a.NextCollections(p));
		}

		/// <summary>
		/// Works in three steps, each on its own connection. First it confirms the collection
		/// exists and gets its server-side id. Then it pages the collection's CVDs sorted by CVD
		/// id. Finally it swaps in the full CVD app-layer details for the ids on that page.
		/// </summary>
		public static QueryResult CollectionCvd_Query(Id collectionId, QueryDefinition query)
		{
			logger.DebugFormat("CollectionCvd_Query for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());

			CommonUtil.ValidateId(collectionId, "collectionId");
			// The id is cast to int when the filter is built, so values outside 0 to int.MaxValue
			// are rejected here, before the cast could wrap them.
			if (collectionId.IdValue < 0 || collectionId.IdValue > int.MaxValue)
			{
				throw new ArgumentException(string.Format(Strings.InvalidIdValue, collectionId.IdValue), "collectionId");
			}
			var filterExpression = FilterExpressions.Single(
				new FilterDescription
				{
					Field = (int)ElementProperties.COLLECTION_ID,
					Operator = QueryFilterOperator.Eq,
					Value = (int)collectionId.IdValue
				});

			QueryPage<Ralsalia.Management.Common.CollectionInfo> queryPage = Get(api => QueryUtil.BringPage(api.NextCollections, 
											filterExpression, 
											pageIndex: 1, 
											sort: new SortDescription { SortBy = ElementProperties.COLLECTION_ID }, 
											pageSize: 200));

			// A null page, an empty page, or a first element without a CollectionId are all
			// reported as "collection not exists".
			if (queryPage == null || ! queryPage.Elements.Any() || queryPage.Elements[0].CollectionId == null)
			{
				throw new ArgumentException(string.Format(Strings.CollectionNotExists, collectionId.IdValue), "collectionId");
			}

			var id = queryPage.Elements[0].CollectionId;
			// Uses the CollectionId returned by the server, not the caller's Id.
			var result = RunQuery(query, (a, p) => a.NextCollectionCvds(id, p), new SortDescription { SortBy = ElementProperties.CVD_ID });

			var cvdIds = result.Elements.Select(e => (object)((CvdDetails)e).Id.IdValue).ToArray();

			var response = QueryCvdWithIds(cvdIds);
			// Only Elements is replaced; the paging details of the collection query stay in
			// result. The replacement comes from page 1 of up to 200 rows sorted by CVD id
			// ascending.
			result.Elements = response.Elements;

			return result;
		}

		/// <summary>
		/// Fetches CVD app-layer details for an explicit id list through an In filter on CVD_ID.
		/// </summary>
		private static QueryResult QueryCvdWithIds(object[] cvdIds)
		{
			SortDescription sort = new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING);
			FilterExpression filterExpression = FilterExpressions.Single(new FilterDescription(ElementProperties.CVD_ID, QueryFilterOperator.In, cvdIds));

			QueryPage<CvdAppLayerInfo> queryPage = Get(a => QueryUtil.BringPage(p => a.NextCvdAppLayers(p), filterExpression, 1, sort, pageSize: 200));
			return TypesConverter.ParseQueryPage(queryPage);
		}

		#endregion

		#region Pending Device

		/// <summary>
		/// Takes plain device ids plus a single MachineIdentityInfo. The overload below takes
		/// ProvisionTarget entries instead and has no identity argument. downloadOnly defaults to
		/// false in both.
		/// </summary>
		public static BatchResult PendingDevice_Provision(Id[] pendingDevices, ImageId policyImageId, ImageId baseLayerImageId, ImageId[] appLayerImageIds, MachineIdentityInfo identityInfo, Id volumeId, bool ignoreWarnings, bool downloadOnly = false)
		{
			logger.DebugFormat("PendingDevice_Provision for user \"{0}\" from ip {1}, session ID {2} Download Only = {3}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId(), downloadOnly);
			LimitBatchOperation(pendingDevices, "pendingDevices");
			var result = Get(delegate(IAdminApi api)
			{
				var provision = new PendingDeviceProvision(api);
				return provision.DoProvisioning(pendingDevices, policyImageId, baseLayerImageId, appLayerImageIds, identityInfo, volumeId, ignoreWarnings, downloadOnly);
			});
			return result;
		}

		public static BatchResult PendingDevice_Provision(ProvisionTarget[] pendingDevices, ImageId policyImageId, ImageId baseLayerImageId, ImageId[] appLayerImageIds, Id volumeId, bool ignoreWarnings, bool downloadOnly = false)
		{
			logger.DebugFormat("PendingDevice_Provision for user \"{0}\" from ip {1}, session ID {2} , Download only {3} ", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId(), downloadOnly);
			LimitBatchOperation(pendingDevices, "pendingDevices");
			var result = Get(delegate(IAdminApi api)
			{
				var provision = new PendingDeviceProvision(api);
				return provision.DoProvisioning(pendingDevices, policyImageId, baseLayerImageId, appLayerImageIds, volumeId, ignoreWarnings, downloadOnly);
			});
			return result;

		}

		#endregion

		#region Assign Base Layer

		/// <summary>
		/// The downloadOnly and ignoreWarnings flags go unchanged to CvdAssignBaseLayer.DoAssign.
		/// </summary>
		public static BatchResult Cvd_AssignBaseLayer(Id[] cvdIds, ImageId baseImageId, bool ignoreWarnings, bool downloadOnly)
		{
			logger.DebugFormat("Cvd_AssignBaseLayer for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(cvdIds, "cvdIds");
			var result = Get(delegate(IAdminApi api)
			{
				var assign = new CvdAssignBaseLayer(api);
				return assign.DoAssign(cvdIds, baseImageId, ignoreWarnings, downloadOnly);
			});
			return result;
		}

		#endregion

		#region Update App Layers

		/// <summary>
		/// Either image-id array goes unchanged to CvdUpdateAppLayer. Only cvdIds is checked
		/// against the batch limit.
		/// </summary>
		public static BatchResult Cvd_UpdateAppLayer(Id[] cvdIds, ImageId[] addAppLayerImageIds, ImageId[] removeAppLayerImageIds, bool ignoreWarnings, bool downloadOnly)
		{
			logger.DebugFormat("Cvd_UpdateAppLayer for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(cvdIds, "cvdIds");
			var result = Get(delegate(IAdminApi api)
			{
				var update = new CvdUpdateAppLayer(api);
				return update.DoUpdate(cvdIds, addAppLayerImageIds, removeAppLayerImageIds, ignoreWarnings, downloadOnly);
			});
			return result;
		}

		#endregion

		#region Enforce all layers

		/// <summary>
		/// The log format here leaves the user name unquoted, unlike the other methods.
		/// </summary>
		public static BatchResult Cvd_EnforceAllLayers(Id[] cvdIds, bool cleanUserData, bool ignoreWarnings)
		{
			logger.DebugFormat("Cvd_EnforceAllLayers for user {0} from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(cvdIds, "cvdIds");
			var result = Get(delegate(IAdminApi api)
				{
					var enforce = new CvdEnforceAllLayers(api);
					return enforce.Enforce(cvdIds, cleanUserData, ignoreWarnings);
				});

			return result;
		}
		#endregion

		#region Assignment_Query

		public static QueryResult Assignment_Query(QueryDefinition query)
		{
			logger.DebugFormat("Assignment_Query for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			return Get(api => AssignmentQuery(api, query));
		}

		/// <summary>
		/// Always adds "ASSIGNMENT_OBSOLETE = false", so obsolete assignments never appear in
		/// results. A caller filter is ANDed with it. Results come in pages of 200, sorted by
		/// assignment id ascending.
		/// </summary>
		private static QueryResult AssignmentQuery(IAdminApi api, QueryDefinition query)
		{
			FilterExpression filterHideDeletedCvds = FilterExpressions.Single(
				new FilterDescription
					{
						Field = (int)ElementProperties.ASSIGNMENT_OBSOLETE,
						Operator = QueryFilterOperator.Eq,
						Value = false
					});
			if (query.Filter != null)
			{
				filterHideDeletedCvds = FilterExpressions.And(TypesConverter.ToFilterExpression(query.Filter), filterHideDeletedCvds);
			}

			QueryPage<Ralsalia.Common.SerializedObjects.AssignmentInfo> queryPage = QueryUtil.BringPage(api.NextAssignments, filterHideDeletedCvds, query.Page,
				new SortDescription(ElementProperties.ASSIGNMENT_ID, ElementsOrder.ASCENDING), null, 200);
			logger.DebugFormat("AssignmentQuery receives response from management server");
			QueryResult queryResult = TypesConverter.ParseQueryPage(queryPage);

			return queryResult;
		}

		#endregion

		#region Assignment Apply

		/// <summary>
		/// onlyCompleted goes unchanged to AssignmentApply.ApplyDownloadOnly.
		/// </summary>
		public static BatchResult Assignment_ApplyDownloadOnly(Id[] assignmentIds, bool onlyCompleted)
		{
			logger.DebugFormat("Assignment_ApplyDownloadOnly for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(assignmentIds, "assignmentIds");
			var result = Get(delegate(IAdminApi api)
			{
				var apply = new AssignmentApply(api);
				return apply.ApplyDownloadOnly(assignmentIds, onlyCompleted);
			});
			return result;
		}

		#endregion

		#region AllowNetworkOperations
		
		/// <summary>
		/// The same allow flag applies to every CVD id in the batch.
		/// </summary>
		public static BatchResult Cvd_AllowNetworkOperations(Id[] cvdIds, bool allow)
		{
			logger.DebugFormat("Cvd_AllowNetworkOperations for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(cvdIds, "cvdIds");
			var result = Get(delegate(IAdminApi api)
			{
				var allowNetworkOperations = new AllowNetworkOperations(api);
				return allowNetworkOperations.Do(cvdIds, allow);
			});
			return result;
		}

		#endregion

		#region Cvd Restart
		/// <summary>
		/// Only the batch-size check happens here; per-CVD results come back in the BatchResult
		/// from RestartContainers.
		/// </summary>
		public static BatchResult Cvd_Restart(Id[] cvdIds)
		{
			logger.DebugFormat("Cvd_Restart for user \"{0}\" from ip {1}, session ID {2}", UserEnvironment.GetUserName(), UserEnvironment.GetRemoteIpAddress(), UserEnvironment.GetSessionId());
			LimitBatchOperation(cvdIds, "cvdIds");
			var result = Get(delegate(IAdminApi api)
			{
				var restart = new RestartContainers(api);
				return restart.Do(cvdIds);
			});
			return result;
		}
		#endregion

		#region Private

		/// <summary>
		/// A null array passes, and a length equal to the limit is allowed. With the default 500,
		/// 500 ids pass and 501 throw ArgumentException naming paramName.
		/// </summary>
		private static void LimitBatchOperation<T>(T[] variable, string paramName)
		{
			if (variable != null && variable.Length > BatchOperationLimit)
			{
				throw new ArgumentException(string.Format(Strings.BatchOperationLimitation, BatchOperationLimit), paramName);
			}
		}

		/// <summary>
		/// Opens a connection for a single unit of work and disposes it when the getter returns or
		/// throws. Results must be complete inside the getter, because the connection is closed
		/// once Get returns.
		/// </summary>
		private static T Get<T>(Func<IAdminApi, T> getter)
		{
			using (var lh = ApiEnvironment.ConnectAdminApi())
			{
				return getter((IAdminApi)lh);
			}
		}

		/// <summary>
		/// Only Downloading and Done are checked in CvdQuery, and their numbers are used directly
		/// as filter values. NotUse, or any other value, adds no status filter.
		/// </summary>
		private enum CvdQueryAssignmentStatus
		{
			NotUse = 4096,
			Downloading = 1,
			Done = 3
		}

		#endregion
	}
}
