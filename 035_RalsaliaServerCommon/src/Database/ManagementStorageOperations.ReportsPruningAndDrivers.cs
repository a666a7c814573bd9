#region Using Directives
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using NHibernate.Type;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using ActionFlagsUtility = Ralsalia.Common.ActionFlagsUtility;
#endregion
namespace Ralsalia.Server.Common.Database
{
	/// <summary>
	/// Management storage operations for the server database services.
	/// </summary>
	public partial class ManagementStorageOperations : BaseStorageOperations, IManagementStorageOperations
	{
		#region IManagementStorageOperations Members

		/// <summary>
		/// Override configuration of containers parameters, such as volume cache size and max connections in the context of branch IS proxy.
		/// </summary>
		/// <param name="containers">List of containers.</param>
		/// <param name="enabled">Flag to enable or disable the configuration.</param>
		/// <param name="defaultConnectionLimit">Default server connection limit.</param>
		/// <param name="defaultCacheSize">Default cache size per volume.</param>
		public void EnableBranchReflector(IList<Container> containers, bool enabled, int defaultConnectionLimit, int defaultCacheSize)
		{
			// Each container keeps its MaxConnections and BranchReflectorCacheSize only when Proxy
			// is currently true and the value is already set. Otherwise the defaults are written.
			// Both checks read the Proxy value from before this call.
			foreach (Container container in containers)
			{
				//  <remarks>
				//   Keep server connection limit value if server is disabled and value is not null.
				//   Connection limit is unique per Branch IS.
				//   If server is disabled, keep value from previous run, otherwise set default.
				//   If value is null, set default.
				//  </remarks>
				if (!container.Proxy || container.MaxConnections == null)
					container.MaxConnections = defaultConnectionLimit;

				//	<remarks>
				//	 Keep volume iis cache size if server is disabled AND value is not null.
				//	 Cache size is unique per volume.
				//	 If server is disabled, keep value from previous run, otherwise set default.
				//	 If value is null, set default.
				//	</remarks>
				if (!container.Proxy || container.BranchReflectorCacheSize == null)
					container.BranchReflectorCacheSize = defaultCacheSize;

				//	<remarks>
				//	 Clear cache drive, the administrator will have to set it again.
				//	 This is 2.6.3 requirement.
				//	</remarks>
				container.BranchReflectorCacheDrive = null;

				// This must stay after the two checks above, because they read the previous Proxy
				// value. ProxyPause is reset on every container, whether it is being enabled or
				// disabled.
				container.Proxy = enabled;
				container.ProxyPause = false;
			}
		}

		/// <summary>
		/// Pause or resume containers on a Branch IS.
		/// </summary>
		/// <param name="containers">Specific containers list.</param>
		/// <param name="paused">Flag to pause or resume.</param>
		public void PauseBranchReflector(IList<Container> containers, bool paused)
		{
			foreach (Container container in containers)
				container.ProxyPause = paused;
		}

		/// <summary>
		/// Set CVD pending layers.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="pvd">Virtual device.</param>
		/// <param name="baseImage">BI.</param>
		/// <param name="appLayers">Application layers.</param>
		/// <param name="biRulesId">BI rules identifier.</param>
		/// <param name="assignBiFlags">Flags to decide the desired behavior of pending BI state change.</param>
		public void SetCvdPendingLayers(ISession session, Pvd pvd, BaseImage baseImage, IList<BaseImage> appLayers, BIRulesId biRulesId, AssignBiFlags assignBiFlags)
		{
			//	Set combination of pending layers.
			commonStorageOperations.UpdateCvdPendingLayers(session, pvd.PvdId, baseImage, appLayers);

			// Set new pending BI rules ID
			pvd.PendingBiRulesId = biRulesId;

			//	Remove flags.
			pvd.ActionFlags = ActionFlagsUtility.ClearFlags(pvd.ActionFlags, ActionFlags.Logout, ActionFlags.OfflineOnly, ActionFlags.Login, ActionFlags.ArtifactsOnly, ActionFlags.ExploreAppLayers);

			// ClearFlags has already removed OfflineOnly, so after this step the flag is set
			// exactly when DownloadOnly is true, whatever the previous state was.
			if (assignBiFlags.DownloadOnly)
			{
				pvd.ActionFlags = ActionFlagsUtility.AddFlags(pvd.ActionFlags, ActionFlags.OfflineOnly);
			}

			//	Save changes.
			session.Update(pvd);
		}

		/// <summary>
		/// Clear CVD pending layers.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="pvd">Virtual device.</param>
		public void ClearPendingBaseImage(ISession session, Pvd pvd)
		{
			// A null base image and an empty layer list clear the pending combination. Unlike
			// RemovePendingLayersAndRules, this leaves PendingBiRulesId unchanged.
			commonStorageOperations.UpdateCvdPendingLayers(session, pvd.PvdId, null, new BaseImage[0]);
			session.Update(pvd);
		}

		/// <summary>
		/// Remove pending layers and pending BI rules.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="cvd">Virtual device.</param>
		public void RemovePendingLayersAndRules(ISession session, Pvd cvd)
		{
			// The rules ID is cleared here as well as the layers, which ClearPendingBaseImage does
			// not do.
			cvd.PendingBiRulesId = null;	// And clear pending BI rules
			commonStorageOperations.RemovePendingLayers(session, cvd);
			session.Update(cvd);
		}

		private void SetCvdPendingLayers(ISession session, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers, bool includeObsoleteLayers, AssignBiFlags assignBiFlags)
		{
			// Load can return a proxy without reading the row. A missing CVD then fails when the
			// proxy is first used, not with a null.
			Pvd pvd = session.Load<Pvd>(pvdId.Id);

			BaseImage baseImage = commonStorageOperations.GetBaseImageByBiIdentifier(session, biIdentifier, includeObsoleteLayers);
			// The base image lookup and each layer lookup below fail when no image is found.
			if (baseImage == null)
				throw new StorageException(ServerEventMajorCode.ASSIGN_BI_FAILED, ServerEventMinorCode.BI_VER_NOT_EXISTS, biIdentifier.Version);

			List<BaseImage> applicationLayers = new List<BaseImage>();
			foreach (ImageIdentifier identifier in layerIdentifiers.Iterate())
			{
				BaseImage layer = commonStorageOperations.GetBaseImageByBiIdentifier(session, identifier, includeObsoleteLayers);
				if (layer == null)
					throw new StorageException(ServerEventMajorCode.ASSIGN_BI_FAILED, ServerEventMinorCode.BI_VER_NOT_EXISTS, identifier.Version);
				applicationLayers.Add(layer);
			}

			// No rules ID is passed, so PendingBiRulesId is set to null on this path.
			SetCvdPendingLayers(session, pvd, baseImage, applicationLayers, null, assignBiFlags);
		}

		/// <summary>
		/// Set CVD pending layers.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="pvdId">CVD identifier.</param>
		/// <param name="biIdentifier">BI identifier.</param>
		/// <param name="layerIdentifiers">List of layer identifier.</param>
		/// <param name="assignBiFlags">Flags to decide the desired behavior of pending BI state change.</param>
		public void SetCvdPendingLayers(ISession session, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers, AssignBiFlags assignBiFlags)
		{
			// Obsolete layers are excluded from the lookup.
			SetCvdPendingLayers(session, pvdId, biIdentifier, layerIdentifiers, false, assignBiFlags);
		}

		/// <summary>
		/// Set CVD obsolete pending BI.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="pvdId">CVD identifier.</param>
		/// <param name="biIdentifier">BI identifier.</param>
		/// <param name="layerIdentifiers">List of layer identifier.</param>
		/// <param name="assignBiFlags">Flags to decide the desired behavior of pending BI state change.</param>
		public void SetCvdObsoletePendingBaseImage(ISession session, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers, AssignBiFlags assignBiFlags)
		{
			// Obsolete layers are included, so a CVD can be pointed at an image that is no longer
			// current.
			SetCvdPendingLayers(session, pvdId, biIdentifier, layerIdentifiers, true, assignBiFlags);
		}

		/// <summary>
		/// Set ServerNode max connections limitation.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="serverId">Server Identifier.</param>
		/// <param name="connections">Number of connections.</param>
		public void SetMaxConnections(ISession session, int serverId, int connections)
		{
			ServerNode serverNode = commonStorageOperations.GetServerNodeById(session, serverId);
			// An unknown server ID is ignored without an error.
			if (serverNode != null)
				serverNode.MaxConnections = connections;
		}

		/// <summary>
		/// Set SSL parameters.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="serverId">Server identifier.</param>
		/// <param name="useSslTransport">Use ssl transport.</param>
		/// <param name="serverBindPort">Server bind port.</param>
		/// <param name="findCertificateBySubjectName">Find certificate by subject name.</param>
		/// <param name="findCertificateByIssuerName">Find certificate by issuer name.</param>
		public void SetSslParameters(ISession session, int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName)
		{
			// An unknown server ID is ignored, and none of the SSL fields change.
			ServerNode serverNode = commonStorageOperations.GetServerNodeById(session, serverId);
			if (serverNode != null)
			{
				serverNode.UseSslTransport = useSslTransport;
				serverNode.BindPort = serverBindPort;
				serverNode.CertificateSubjectName = findCertificateBySubjectName;
				serverNode.CertificateIssuerName = findCertificateByIssuerName;
			}
		}

		/// <summary>
		/// List Device ADGroups.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="containerId">Device identifier.</param>
		/// <returns>List of ADGroups.</returns>
		public IList<AdGroup> ListDeviceADGroups(ISession session, ContainerId containerId)
		{
			List<AdGroup> adGroups = new List<AdGroup>();
			Container container = commonStorageOperations.GetContainer(session, containerId);
			if (container != null && container.AdGroups != null)
			{
				// AdGroups is cast element by element. A missing container or a null collection
				// gives an empty list.
				adGroups.AddRange(container.AdGroups.Cast<AdGroup>());
			}

			// Sort
			adGroups.Sort(delegate(AdGroup a, AdGroup b)
			{
				return a.CompareTo(b);
			});

			return adGroups;
		}

		/// <summary>
		/// List all available AD groups.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <returns>List of AD groups.</returns>
		public IList<AdGroup> ListADGroups(ISession session)
		{
			// Sorted by name, then organizational unit, then domain, all ascending.
			return session.CreateCriteria(typeof (AdGroup)).AddOrder(new Order("name", true)).AddOrder(new Order("organizationalUnit", true)).AddOrder(new Order("domain", true)).List<AdGroup>();
		}

		/// <summary>
		/// Remove volume.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="volumeId">Volume Id.</param>
		public void RemoveVolume(ISession session, int volumeId)
		{
			// volumeId must exist. Get returns null for an unknown ID, and the next line
			// dereferences it.
			Volume volume = session.Get<Volume>(volumeId);

			volume.Bis.Clear();

			session.Delete(volume);
		}

		/// <summary>
		/// Get work task.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="id">Work Task identifier.</param>
		/// <returns>Work task entity.</returns>
		public WorkQueueEntity GetWorkTask(ISession session, long id)
		{
			return session.Get<WorkQueueEntity>(id);
		}

		/// <exclude/>		
		public IList<WorkQueueEntity> GetWorkQueueEntities(ISession session, WorkTasks taskType)
		{
			// GetTasks takes an array of task type codes, so the single type is wrapped as a
			// short.
			short[] tasks = new short[] { (short)taskType };
			return commonStorageOperations.GetTasks(session, tasks);
		}

		/// <summary>
		/// Updates long tasks due date
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="longTaskType">worktask type</param>
		/// <param name="updatedDueInMillisecondsFromNow">New due date for task in milliseconds from now.</param>
		public void UpdateLongTasksDueDate(ISession session,WorkTasks longTaskType, long updatedDueInMillisecondsFromNow)
		{
			IList<WorkQueueEntity> workqQueueEntities = GetWorkQueueEntities(session, longTaskType);
			// Only the first entity is looked at. Nothing happens when there are none or when the
			// first one is executing.
			if((workqQueueEntities.Count>0) && !workqQueueEntities[0].Executing)
			{
				DateTime workDueDate = DateTime.UtcNow.AddMilliseconds(updatedDueInMillisecondsFromNow);
				// The due date is only moved earlier, never later. For example, a task due in 10
				// minutes with 60000 ms is moved to 1 minute from now, while a task due in 30
				// seconds is left alone.
				if(workqQueueEntities[0].DueDate>workDueDate)
				{
					// The seconds come from integer division, so 1500 ms is logged as 1.
					logger.InfoFormat("{0} will be rescheduled to run in {1} seconds", longTaskType, updatedDueInMillisecondsFromNow/1000);
					workqQueueEntities[0].DueDate = workDueDate;
					session.SaveOrUpdate(workqQueueEntities[0]);
				}
			}
		}

		/// <summary>
		/// Get task.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="taskId">Task identifier.</param>
		/// <returns>Task entity if task exists, null otherwise</returns>
		public Task GetTask(ISession session, TaskId taskId)
		{
			return session.Get<Task>(taskId.Id);
		}

		/// <summary>
		/// Retrieves capture tasks information.
		/// </summary>
		/// <param name="s">Current <see cref="ISession" />.</param>
		/// <param name="taskIds">List of task identifiers.</param>
		/// <returns>List of generic tasks.</returns>
		public IList<TaskBaseImageInfo> GetAppCaptureTasks(ISession s, IList<TaskId> taskIds)
		{
			// The task type is stored in the "name" property as a byte, so the enum is cast to
			// match.
			return s.CreateCriteria<Task>()
				.Add(Restrictions.InG("id", taskIds.Select(x => x.Id).ToList()))
				.Add(Restrictions.Eq("name", (byte)TaskName.CaptureAppLayer))
				.List<TaskBaseImageInfo>();
		}

		#region Reports

		/// <summary>
		/// Add report.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="report">Report entity.</param>
		/// <returns>Report identifier.</returns>
		public ReportId AddReport(ISession session, Report report)
		{
			session.Save(report);
			// Flushing sends the insert now, so the returned ReportId belongs to a stored row and
			// insert errors show up here.
			session.Flush();

			return report.ReportId;
		}

		/// <summary>
		/// Delete reports.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="reportIds">List of report identifiers.</param>
		public void DeleteReports(ISession session, IList<ReportId> reportIds)
		{
			// Delete reports
			foreach (ReportId reportId in reportIds)
			{
				Report report = session.Get<Report>(reportId.Id);
				// IDs with no matching report are skipped.
				if (report != null)
					session.Delete(report);
			}
		}

		/// <summary>
		/// List all reports.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <returns>List of reports.</returns>
		public ICriteria ListDbReports(ISession session)
		{
			// The criteria is returned without being run, so the caller can add ordering or paging
			// first.
			return session.CreateCriteria(typeof (Report));
		}

		#endregion

		#region Prune
		/// <summary>
		/// Prune server's transaction database.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="subTransactionsDateTime">datetime before which to delete all sub-transactions.</param>
		/// <param name="steadyStateDateTime">datetime before which to delete all transactions.</param>
		/// <param name="biUpdateDateTime">datetime before which to delete all transactions.</param>
		/// <param name="pruneAllDateTime">datetime before which all transactions should be removed.</param>
		public void PruneTransactions(ISession session, DateTime subTransactionsDateTime, DateTime steadyStateDateTime, DateTime biUpdateDateTime, DateTime pruneAllDateTime)
		{
			// In each group, SubTransaction rows are deleted before the DataTransaction rows they
			// belong to, so no sub-transaction is left pointing at a removed transaction. The
			// first group deletes only sub-transactions and keeps their transaction rows. The last
			// group ignores status and also catches transactions that never ended but started
			// before pruneAllDateTime.
			const string sqlQuery = @"-- delete all sub-transactions older than 'subTransactionsDateTime' days belonging to transactions that ended successfully
				DELETE FROM SubTransaction WHERE TransactionId IN
					(SELECT ID FROM DataTransaction WHERE EndTime <= :subTransactionsDateTime AND TrnType = :steadyState AND TrnStatus = :statusOK);

				-- delete all steady state transactions older than 'steadyStateDateTime' days that ended successfully
				DELETE FROM SubTransaction WHERE TransactionId IN 
					(SELECT ID FROM DataTransaction WHERE EndTime <= :steadyStateDateTime AND TrnType = :steadyState AND TrnStatus=:statusOK);

				DELETE FROM DataTransaction WHERE EndTime <= :steadyStateDateTime AND TrnType = :steadyState AND TrnStatus = :statusOK

				-- delete all bi update transactions older than 'biUpdateDateTime' days that ended successfully
				DELETE FROM SubTransaction WHERE TransactionId IN 
					(SELECT ID FROM DataTransaction WHERE EndTime <= :biUpdateDateTime AND TrnType IN (:updateBaseImage, :updateAppLayer, :windowsOsMigration, :deviceProvisioning) AND TrnStatus = :statusOK);

				DELETE FROM DataTransaction WHERE EndTime <= :biUpdateDateTime AND TrnType IN (:updateBaseImage, :updateAppLayer, :windowsOsMigration, :deviceProvisioning) AND TrnStatus = :statusOK

				-- delete all transactions older than 'pruneAllDateTime', whether they ended successfully or not
				DELETE FROM SubTransaction WHERE TransactionId IN 
					(SELECT ID FROM DataTransaction WHERE EndTime <= :pruneAllDateTime OR (EndTime IS NULL AND StartTime <= :pruneAllDateTime));

				DELETE FROM DataTransaction WHERE EndTime <= :pruneAllDateTime OR (EndTime IS NULL AND StartTime <= :pruneAllDateTime);";
			IQuery sqlNativeQuery = session.CreateSQLQuery(sqlQuery);
			sqlNativeQuery.SetDateTime("subTransactionsDateTime", subTransactionsDateTime);
			sqlNativeQuery.SetDateTime("steadyStateDateTime", steadyStateDateTime);
			sqlNativeQuery.SetDateTime("biUpdateDateTime", biUpdateDateTime);
			sqlNativeQuery.SetDateTime("pruneAllDateTime", pruneAllDateTime);
			sqlNativeQuery.SetInt32("steadyState", (int)TransactionType.SteadyState);
			sqlNativeQuery.SetInt32("updateBaseImage", (int)TransactionType.UpdateBaseImage);
			sqlNativeQuery.SetInt32("updateAppLayer", (int)TransactionType.UpdateAppLayer);
			sqlNativeQuery.SetInt32("windowsOsMigration", (int)TransactionType.WindowsOsMigration);
			sqlNativeQuery.SetInt32("deviceProvisioning", (int)TransactionType.DeviceProvisioning);
			// The status filter applies only to the first three groups. The pruneAll group deletes
			// regardless of TrnStatus.
			sqlNativeQuery.SetInt32("statusOK", 0);

			sqlNativeQuery.ExecuteUpdate();
		}

		/// <summary>
		/// Prune server's event database.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="pruneEventsDateTime">datetime before which to delete all events.</param>
		public void PruneEvents(ISession session, DateTime pruneEventsDateTime)
		{
			const string sqlQuery = @"-- delete all events older than 'pruneEventsDateTime' days
				DELETE FROM Event WHERE LastTime <= :pruneEventsDateTime";
			IQuery sqlNativeQuery = session.CreateSQLQuery(sqlQuery);
			sqlNativeQuery.SetDateTime("pruneEventsDateTime", pruneEventsDateTime);

			sqlNativeQuery.ExecuteUpdate();
		}

		/// <summary>
		/// Prune server's event database according to event severity.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="pruneEventsDateTime">datetime before which to delete all events.</param>
		/// <param name="eventSeverity">Prune events chosen severity.</param>
		public void PruneEvents(ISession session, DateTime pruneEventsDateTime, EventSeverity eventSeverity)
		{
			const string sqlQuery = @"-- delete all events older than 'pruneEventsDateTime' days of severity :eventSeverityName
				DELETE FROM Event WHERE LastTime <= :pruneEventsDateTime AND Severity = :eventSeverityValue";
			IQuery sqlNativeQuery = session.CreateSQLQuery(sqlQuery);
			sqlNativeQuery.SetDateTime("pruneEventsDateTime", pruneEventsDateTime);
			sqlNativeQuery.SetAnsiString("eventSeverityName", eventSeverity.ToString());
			sqlNativeQuery.SetInt32("eventSeverityValue", (int)eventSeverity);

			sqlNativeQuery.ExecuteUpdate();
		}

		/// <summary>
		/// Prune IOPS statistics.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="pruneDateTime">datetime before which to delete all IOPS statistics.</param>
		public void PruneIopsStat(ISession session, DateTime pruneDateTime)
		{
			const string sqlQuery = @"-- delete all IOPS stat older than 'pruneDateTime' days
				DELETE FROM IopsStat WHERE EndTime <= :pruneDateTime";
			IQuery sqlNativeQuery = session.CreateSQLQuery(sqlQuery);
			sqlNativeQuery.SetDateTime("pruneDateTime", pruneDateTime);

			sqlNativeQuery.ExecuteUpdate();
		}

		/// <summary>
		/// Prune server statistics.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="pruneDateTime">datetime before which to delete all statistics.</param>
		public int PruneStatistics(ISession session, DateTime pruneDateTime)
		{
			// The three deletes run as one batch against the statistic tables named by their
			// TableName constants. All of them use the same cutoff.
			string sqlQuery = string.Format(@"-- delete all statistics older than 'pruneDateTime' days
                DELETE FROM [{0}] WHERE Time <= :pruneDateTime
                DELETE FROM [{1}] WHERE Time <= :pruneDateTime
                DELETE FROM [{2}] WHERE Time <= :pruneDateTime", ITimespanStatistic.TableName, IDiscreteStatistic.TableName, ISparseStatistic.TableName);
			IQuery sqlNativeQuery = session.CreateSQLQuery(sqlQuery);
			sqlNativeQuery.SetDateTime("pruneDateTime", pruneDateTime);

			return sqlNativeQuery.ExecuteUpdate();
		}
		#endregion

		/// <summary>
		/// Collect statistics.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="transformer">StatisticsCollectorTransformer.</param>
		/// <param name="statisticsPageSize">Page size.</param>
		public StatisticsCollectorWrapper CollectStatistics(ISession session, StatisticsCollectorTransformer transformer, int statisticsPageSize)
		{
			List<StatisticsCollectorInfo> statisticsCollectorInfos = new List<StatisticsCollectorInfo>();
			int statisticsPageSizePerTable = GetPageSizePerStatisticsTable(statisticsPageSize);
			statisticsCollectorInfos.AddRange(CollectStatisticsByDatabaseTable(session, transformer, statisticsPageSizePerTable, ISparseStatistic.TableName));
			statisticsCollectorInfos.AddRange(CollectStatisticsByDatabaseTable(session, transformer, statisticsPageSizePerTable, IDiscreteStatistic.TableName));
			statisticsCollectorInfos.AddRange(CollectStatisticsByDatabaseTable(session, transformer, statisticsPageSizePerTable, ITimespanStatistic.TableName));

			// Passing DateTime.MinValue makes the row counts cover whole tables, matching the
			// unfiltered queries above.
			return new StatisticsCollectorWrapper(statisticsCollectorInfos, IsNextPageAvailable(session, statisticsPageSize, DateTime.MinValue));
		}

		/// <summary>
		/// Collect statistics by datetime.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="transformer">StatisticsCollectorTransformer.</param>
		/// <param name="statisticsPageSize">Page size.</param>
		/// <param name="dateTime">Start datetime of statistics.</param>
		public StatisticsCollectorWrapper CollectStatistics(ISession session, StatisticsCollectorTransformer transformer, int statisticsPageSize, DateTime dateTime)
		{
			List<StatisticsCollectorInfo> statisticsCollectorInfos = new List<StatisticsCollectorInfo>();
			int statisticsPageSizePerTable = GetPageSizePerStatisticsTable(statisticsPageSize);
			statisticsCollectorInfos.AddRange(CollectStatisticsByDatabaseTable(session, transformer, statisticsPageSizePerTable, ISparseStatistic.TableName, dateTime));
			statisticsCollectorInfos.AddRange(CollectStatisticsByDatabaseTable(session, transformer, statisticsPageSizePerTable, IDiscreteStatistic.TableName, dateTime));
			statisticsCollectorInfos.AddRange(CollectStatisticsByDatabaseTable(session, transformer, statisticsPageSizePerTable, ITimespanStatistic.TableName, dateTime));

			return new StatisticsCollectorWrapper(statisticsCollectorInfos, IsNextPageAvailable(session, statisticsPageSize, dateTime));
		}

		private static int GetPageSizePerStatisticsTable(int statisticsPageSize)
		{
			// Integer division splits the page evenly over the three statistics tables and drops
			// the remainder. For example, 100 gives 33 rows per table and 99 in total. A page size
			// below 3 gives 0, so each query asks for TOP 0 and returns nothing.
			return statisticsPageSize/3;
		}

		private bool IsNextPageAvailable(ISession session, int statisticsPageSize, DateTime dateTime)
		{
			int remainingRowsInSparseStatistics = GetRemainingRowsNumber(session, ISparseStatistic.TableName, dateTime);
			int remainingRowsInDiscreteStatistics = GetRemainingRowsNumber(session, IDiscreteStatistic.TableName, dateTime);
			int remainingRowsInTimespanStatistics = GetRemainingRowsNumber(session, ITimespanStatistic.TableName, dateTime);

			// The counts include the rows just returned, so another page is reported only when at
			// least two full pages remain across all three tables. For example, with a page size
			// of 300, totals of 450 + 100 + 49 = 599 give false, while 600 gives true.
			if (remainingRowsInSparseStatistics + remainingRowsInDiscreteStatistics + remainingRowsInTimespanStatistics < 2*statisticsPageSize)
			{
				return false;
			}
			return true;
		}

		private int GetRemainingRowsNumber(ISession session, string tableName, DateTime dateTime)
		{
			int remainingRows;
			string result;
			// DateTime.MinValue means "no start time", so the whole table is counted. This matches
			// the overload of CollectStatistics that has no date parameter.
			if (dateTime == DateTime.MinValue)
			{
				result = (session.CreateSQLQuery(string.Format("SELECT COUNT(*) FROM [{0}]", tableName)).UniqueResult()).ToString();
			}
			else
			{
				// The comparison is inclusive, the same as the paged query, so rows stamped
				// exactly at dateTime are counted.
				result = (session.CreateSQLQuery(string.Format("SELECT COUNT(*) FROM [{0}] WHERE Time >= :dateTime", tableName)).SetDateTime("dateTime", dateTime).UniqueResult()).ToString();
			}

			// A result that can't be parsed, or a count of zero or less, is treated as no
			// remaining rows.
			if (int.TryParse(result, out remainingRows) && remainingRows > 0)
			{
				return remainingRows;
			}
			return 0;
		}

		private IEnumerable<StatisticsCollectorInfo> CollectStatisticsByDatabaseTable(ISession session, StatisticsCollectorTransformer transformer, int statisticsPageSize, string tableName)
		{
			// Rows come oldest first, so each page starts at the earliest Time still in the table.
			// The page size and table name are formatted into the SQL text, and only integers and
			// the statistic TableName constants reach them here.
			return session.CreateSQLQuery(string.Format("SELECT TOP {0} * FROM [{1}] ORDER BY Time ASC", statisticsPageSize, tableName)).SetResultTransformer(transformer).
				List<StatisticsCollectorInfo>();
		}

		private IEnumerable<StatisticsCollectorInfo> CollectStatisticsByDatabaseTable(ISession session, StatisticsCollectorTransformer transformer, int statisticsPageSize, string tableName, DateTime dateTime)
		{
			// Time >= :dateTime is inclusive, so rows at the given start time are returned as part
			// of this page.
			return session.CreateSQLQuery(string.Format("SELECT TOP {0} * FROM [{1}] WHERE Time >= :dateTime ORDER BY Time ASC", statisticsPageSize, tableName)).SetDateTime("dateTime", dateTime).SetResultTransformer(transformer).List
				<StatisticsCollectorInfo>();
		}

		#region Comments
		/// <summary>
		/// Set CVD comment.
		/// </summary>
		/// <param name="session">Current session.</param>
		/// <param name="pvdId">CVD identifier.</param>
		/// <param name="comment">Comment.</param>
		/// <param name="name">User comment.</param>
		public void SetCvdComment(ISession session, PvdId pvdId, string comment, string name)
		{
			// The comment date is stamped in UTC at the moment of the call.
			Pvd pvd = commonStorageOperations.GetCvd(session, pvdId);
			pvd.Comment = comment;
			pvd.CommentDate = DateTime.UtcNow;
			pvd.CommentName = name;
		}
		#endregion

		#region Drivers

		/// <summary>
		/// Driver add.
		/// </summary>
		public Entities.Driver AddDriver(ISession session, Entities.Driver driver)
		{
			session.Save(driver);
			// Flushed immediately so the returned driver has been inserted and insert errors show
			// up here.
			session.Flush();

			return driver;
		}

		/// <summary>
		/// Get folder.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <param name="folderId">The folder ID.</param>
		/// <returns>The folder.</returns>
		public Folder GetFolder(ISession session, FolderId folderId)
		{
			return session.Get<Folder>(folderId.Id);
		}

		/// <summary>
		/// Gets folder children.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <param name="folderId">The folder ID.</param>
		/// <returns>The folder children.</returns>
		private static IList<Folder> GetFolderChildren(ISession session, FolderId folderId)
		{
			return session.CreateCriteria(typeof(Folder)).Add(Restrictions.Eq("parent", folderId.Id)).List<Folder>();
		}

		/// <summary>
		/// Remove folder.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <param name="folder">The folder to delete.</param>
		/// <remarks>
		///   A recursive delete is performed, so all subfolders are also removed.
		///    Also removes this folder from the profiles assigned to it.
		/// </remarks>
		public bool RemoveFolder(ISession session, Folder folder)
		{
			// Disassociate this folder from all profiles to which it is assigned
			IList<Profile> profiles = session.CreateQuery(
										@"select distinct p
                      from Profile p
                      join p.Folders f
                      where f in (:folderIds)").
								SetParameterList("folderIds", new List<int> { folder.FolderId.Id }).
								List<Profile>();

			// The folder is detached from every profile before it is deleted, so no profile is
			// left referencing a removed row.
			foreach (Profile profile in profiles)
				profile.Folders.Remove(folder);

			// Remove folder children
			IList<Folder> folders = GetFolderChildren(session, folder.FolderId);
			
			// A leaf folder has its driver links cleared and is then deleted.
			if (folders.Count == 0)
			{
				if (folder.Drivers != null)
				{
					folder.Drivers.Clear();
				}
				session.Delete(folder);
			}
			else
			{
				// Children are removed depth-first before their parent, so no child row references
				// the parent when it is deleted.
				foreach (Folder folderNode in folders)
					RemoveFolder(session, folderNode);
				session.Delete(folder);
			}
			
			// The result is always true. Failures can only come through as exceptions from the
			// session.
			return true;
		}

		/// <summary>
		/// Rename folder.
		/// </summary>
		/// <param name="folder">The folder.</param>
		/// <param name="name">The new name to set.</param>
		public void RenameFolder(Folder folder, string name)
		{
			folder.Name = name;
		}

		/// <summary>
		/// Folder list all, ordered by ID.
		/// </summary>
		public IList<Folder> ListFolders(ISession session)
		{
			// Ordered by ascending ID.
			return session.CreateCriteria(typeof(Folder)).AddOrder(Order.Asc("id")).List<Folder>();
		}

		/// <summary>
		/// Folder list children.
		/// </summary>
		public IList<Folder> ListFolders(ISession session, FolderId folderId)
		{
			ICriteria data = session.CreateCriteria(typeof (Folder)).AddOrder(Order.Asc("id"));
			// A null folderId lists the root folders, meaning those with no parent.
			if (folderId == null)
			{
				data.Add(Restrictions.IsNull("parent"));
			}
			else
			{
				data.Add(Restrictions.Eq("parent", folderId.Id));
			}
			return data.List<Folder>();
		}

		/// <summary>
		/// Folder list by profile.
		/// </summary>
		public IList<Folder> ListProfileFolders(ISession session, ProfileId profileId)
		{
			// With FetchMode.Select, Folders is loaded by a separate select rather than joined
			// into this query.
			ICriteria data = session.CreateCriteria(typeof(Profile)).SetFetchMode("Folders", FetchMode.Select)
				.Add(Restrictions.Eq("id", profileId.Id)).
				AddOrder(Order.Asc("id"));
			List<Profile> profiles = data.List<Profile>().ToList();
			Profile profile = profiles.FirstOrDefault();
			// An unknown profile gives null, not an empty list.
			return profile == null ? null : profile.Folders.Cast<Folder>().ToList();
		}

		/// <summary>
		/// Gets the drivers with the specified ID.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <param name="drivers">The driver IDs.</param>
		/// <returns>The drivers.</returns>
		public IList<Entities.Driver> GetDrivers(ISession session, IList<DriverId> drivers)
		{
			return RunLogicalInOperatorQuery<Entities.Driver, long, DriverId>(session, drivers, x => x.Id, (ids, s) =>
			{
				ICriteria driversQuery = commonStorageOperations.ListDrivers(session).Add(Restrictions.InG("id", ids));
				return driversQuery.List<Entities.Driver>();
			});
		}

		/// <summary>
		/// Adds drivers to the specified folder.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <param name="folder">The folder.</param>
		/// <param name="drivers">The drivers.</param>
		public void AddDriversToFolder(ISession session, Folder folder, IList<Entities.Driver> drivers)
		{
			// LockMode.None reattaches the folder to this session without a version check or
			// database lock, so the collection changes below are tracked.
			session.Lock(folder, LockMode.None);
			
			// This also creates an empty Drivers set when it is null, so the Add below has
			// somewhere to go.
			IDictionary<DriverId, Entities.Driver> currentDrivers = GetCurrentDrivers(folder);
			
			foreach (Entities.Driver driver in drivers)
			{
				// Drivers already in the folder, matched by DriverId, are not added again.
				if (!currentDrivers.ContainsKey(driver.DriverId))
				{
					folder.Drivers.Add(driver);
				}
			}
		}

		/// <summary>
		/// Gets the existing drivers.
		/// </summary>
		/// <param name="folder">The folder.</param>
		/// <returns>The currently assigned drivers.</returns>
		private static IDictionary<DriverId, Entities.Driver> GetCurrentDrivers(Folder folder)
		{
			if (folder.Drivers == null)
				folder.Drivers = new HashSet<Entities.Driver>();

			IDictionary<DriverId, Entities.Driver> currentDrivers = new Dictionary<DriverId, Entities.Driver>();
			foreach (Entities.Driver curDriver in folder.Drivers)
				currentDrivers.Add(curDriver.DriverId, curDriver);
			return currentDrivers;
		}

		/// <summary>
		/// Removes drivers from the specified folder.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <param name="folder">The folder.</param>
		/// <param name="drivers">The drivers.</param>
		public void RemoveDriversFromFolder(ISession session, Folder folder, IList<Entities.Driver> drivers)
		{
			// The folder is reattached without a lock so that removals from its collection are
			// tracked.
			session.Lock(folder, LockMode.None);

			IDictionary<DriverId, Entities.Driver> existing = GetCurrentDrivers(folder);
			
			foreach (Entities.Driver driver in drivers)
			{
				if (existing.ContainsKey(driver.DriverId))
				{
					// The DriverId check only skips drivers that aren't in the folder. The removal
					// itself uses the set's equality on the driver passed in.
					folder.Drivers.Remove(driver);
				}
			}
		}

		/// <summary>
		/// Lists the drivers in the specified folder.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <param name="folderId">The folder ID.</param>
		/// <returns>The drivers belonging to the folder.</returns>
		public ICriteria ListFolderDrivers(ISession session, FolderId folderId)
		{
			// The inner join drops drivers that belong to no folder.
			ICriteria folderDrivers = commonStorageOperations.ListDrivers(session).CreateAlias("Folders", "folder", JoinType.InnerJoin).
				Add(Restrictions.Eq("folder.id", folderId.Id));
			return folderDrivers;
		}

		/// <summary>
		/// Deletes the specified drivers.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <param name="drivers">The drivers to delete.</param>
		public void DeleteDrivers(ISession session, IList<Entities.Driver> drivers)
		{
			foreach (Entities.Driver driver in drivers)
			{
				// The driver's folder links are removed before the driver itself is deleted.
				RemoveDriverFromFolders(session, driver);
				session.Delete(driver);
			}
		}
		#endregion Drivers
		#endregion
	}
}
