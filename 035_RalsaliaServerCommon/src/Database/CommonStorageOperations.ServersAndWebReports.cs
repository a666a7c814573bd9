/*
 * Reads and writes assignment, server, configuration, web report, gateway and volume data through
 * an NHibernate session that the caller supplies; no method here opens, commits or closes it.
 * Cancelling assignments starts at HandleAssignmentCancellation. It first has
 * CalculateAndSetNewPendingValues recompute each affected Pvd's pending base image and app layers,
 * then appends the extra assignments that step returns, cancels them all and enqueues one
 * disconnect message per connected container. ID lists used in IN clauses go to
 * RunLogicalInOperatorQuery together with an ID selector and a callback that runs the query on the
 * IDs it is given. Most remaining methods are thin criteria builders, lookups by name or ID, or
 * single named or raw SQL updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Ralsalia.Server.Common.Database.nHibernateExtensions;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using System.ComponentModel;
using System.Linq.Expressions;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Database
{
	/// <summary>
	/// Common storage handling. This class contains the general methods of the interface <see cref="ICommonStorageOperations"/>.
	/// </summary>
	public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations
	{
		/// <summary>
		/// Sets Obsolete to true for the given assignments with a raw SQL UPDATE. Because it is SQL
		/// rather than entity changes, Assignment objects already loaded in the session keep their
		/// old Obsolete value in memory.
		/// </summary>
		private static void MarkAssignmentsAsObsoleteInDb(ISession session, IEnumerable<Assignment> inFinalstatusAssignments)
		{
			RunLogicalInOperatorQuery(session, inFinalstatusAssignments, assignment => assignment.ID
			                          , (inFinalstatusAssignmentsToUpdate, s) =>
			                            	{
			                            		var query = s.CreateSQLQuery("UPDATE Assignment set Obsolete = :obsolete WHERE ID in (:ids)")
			                            			.SetParameterList("ids", inFinalstatusAssignmentsToUpdate)
			                            			.SetBoolean("obsolete", true);
			                            		query.ExecuteUpdate();
			                            		// The update yields no rows to collect, so the
			                            		// callback returns an empty list. The combined
			                            		// result of RunLogicalInOperatorQuery is discarded.
			                            		return new List<Assignment>();
			                            	});
		}

		/// <summary>
		/// Order matters. Pending values are recomputed before cancelling, so assignments that must
		/// also be cancelled are already in the list when CancelAssignments runs. These are the
		/// other open assignments on a Pvd whose pending state gets cleared. The caller's list is
		/// changed in place, so it must be mutable, and the caller sees the added entries
		/// afterwards. Added assignments are never final and never already in the input, so no
		/// duplicates arise.
		/// </summary>
		public void HandleAssignmentCancellation(ISession session, IList<Assignment> assignments)
		{
			var pendingAssignments = CalculateAndSetNewPendingValues(session, assignments);
			foreach (var pendingAssignment in pendingAssignments)
			{
				assignments.Add(pendingAssignment);
			}

			CancelAssignments(session, assignments);
			DisconnectAssignmentContainers(session, assignments);
		}

		/// <summary>
		/// The HashSet of container IDs limits each container to one DisconnectClient message, even
		/// when several assignments share it. Example: assignments on containers 7, 7 and 9, where
		/// only 7 is connected, produce exactly one message, for 7.
		/// </summary>
		private void DisconnectAssignmentContainers(ISession session, IEnumerable<Assignment> assignments)
		{
			HashSet<long> disconnectedContainers = new HashSet<long>();
			foreach (Assignment assignment in assignments)
			{
				if (!disconnectedContainers.Contains(assignment.Container.ContainerId.Id))
				{
					disconnectedContainers.Add(assignment.Container.ContainerId.Id);
					if (DeviceUtils.IsConnectedToServer(assignment.Container))
					{
						// The message goes to the server in the container's ServerID, which this
						// call reads with .Value, and carries the container ID as a string.
						EnqueueMessage(session, MessageType.DisconnectClient,
						               assignment.Container.ServerID.Value, assignment.Container.ContainerId.ToString());
					}
				}
			}
		}

		/// <summary>
		/// When an assignment is removed from a container, or when an assignment is added to a container,
		/// this method is responsible to set the new actual/pending values of the container (baseImage/assignments).
		/// </summary>
		/// <returns>A list of assignments that should be cancelled.</returns>
		public IList<Assignment> CalculateAndSetNewPendingValues(ISession session, IList<Assignment> assignments)
		{
			// Only assignments not yet in a final status take part in the recalculation. The rest
			// of the input is ignored here but is still cancelled by the caller.
			var inFinalstatusAssignments = assignments.Where(assignment => !assignment.IsFinalStatus).ToList();

			//Semi Logic In Operator Query
			IEnumerable<KeyValuePair<Pvd, IList<Assignment>>> cvdToAssignmentMapping
				= GetCvdToAssignmentMapping(session, inFinalstatusAssignments);

			//Set new pending baseImage and pending Baseimage for affected containers
			IList<Assignment> assignmentsToRemove = new List<Assignment>();
			// Each key is a Pvd that was loaded with its non-obsolete assignments in
			// Key.Assignments. Its value holds only the input assignments that belong to it.
			foreach (var cvdToAssignmemtMapping in cvdToAssignmentMapping)
			{
				// Splits the Pvd's input assignments three ways: base-layer assignments; app
				// assignments (AssignAppLayer flag set, or type exactly AppLayer), whose layers
				// are taken out of the pending apps; and update assignments (RemoveAppLayer flag),
				// whose layers are added back.
				var bimsAssignments = cvdToAssignmemtMapping.Value.Where(x => x.BaseImage.LayerType == LayerType.Base).ToList();

				var nonBimsAppAssignments = cvdToAssignmemtMapping.Value
					.Where(x =>
					       x.BaseImage.LayerType != LayerType.Base &&
						   (x.AssignmentType.HasFlag(AssignmentType.AssignAppLayer) || x.AssignmentType == AssignmentType.AppLayer)).ToList();
				var nonBimsUpdateAssignments = cvdToAssignmemtMapping.Value
					.Where(x => x.BaseImage.LayerType != LayerType.Base && x.AssignmentType.HasFlag(AssignmentType.RemoveAppLayer)).ToList();

				var actualDeviceOsVersion = cvdToAssignmemtMapping.Key.OSVersion;
				// The pending OS version can differ from the actual one only when a base-layer
				// assignment is being withdrawn and the Pvd has a pending base image.
				var pendingOsVersion = bimsAssignments.Any() && cvdToAssignmemtMapping.Key.PendingBaseImage != null
					                       ? cvdToAssignmemtMapping.Key.PendingBaseImage.OsVersion
					                       : actualDeviceOsVersion;

				// Withdrawing a base-layer assignment rolls the base image back to the actual one.
				// Otherwise the existing pending base image stays.
				BaseImage bimToSet =
					bimsAssignments.Any()
						? cvdToAssignmemtMapping.Key.ActualBaseImage
						: cvdToAssignmemtMapping.Key.PendingBaseImage;

				// A missing target base image, or a change of OS version, invalidates every
				// pending app. The Pvd's other open assignments that are not already in the input
				// are collected for cancellation, and all pending state is cleared. Example:
				// actual OS version A, a pending base image with version B and a base assignment
				// in the input give A != B, so everything is cleared.
				if (bimToSet == null || actualDeviceOsVersion != pendingOsVersion)
				{
					//Otherwise all assignment should be canceled!
					foreach (var assignment in cvdToAssignmemtMapping.Key.Assignments)
					{
						if (!inFinalstatusAssignments.Contains(assignment) && !assignment.IsFinalStatus)
						{
							assignmentsToRemove.Add(assignment);
						}
					}
					AbortLayerUpdateAndClearAllPending(session, cvdToAssignmemtMapping.Key);
				}
				else
				{
					//AppLayerStuff
					var oldApps = GetCvdPendingAppLayers(session, cvdToAssignmemtMapping.Key.PvdId);

					// Computed as the pending apps minus the app assignments' layers, plus the
					// update assignments' layers. Example: pending {L1, L2}, an app assignment for
					// L2 and an update assignment for L3 give {L1, L3}.
					var newApps =
						oldApps.Except(nonBimsAppAssignments.Select(x => x.BaseImage))
							.Union(nonBimsUpdateAssignments.Select(x => x.BaseImage)).ToList();

					// If the result matches the actual state (same base image and an equivalent
					// app set), nothing is left pending. The Pvd is then reset instead of storing
					// a no-op pending update.
					if (object.Equals(bimToSet, cvdToAssignmemtMapping.Key.ActualBaseImage) &&
					    CollectionAsserter.AreEquivalent(newApps, GetCvdActualAppLayers(session, cvdToAssignmemtMapping.Key.PvdId)))
					{
						AbortLayerUpdateAndClearAllPending(session, cvdToAssignmemtMapping.Key);
					}
					else
					{
						UpdateCvdPendingLayers(session, cvdToAssignmemtMapping.Key.PvdId, bimToSet, newApps);
					}
				}
			}
			// Contains only assignments gathered in the clearing branch, never the input
			// assignments themselves.
			return assignmentsToRemove;
		}

		/// <summary>
		/// Passing nulls clears both the pending base image and the pending apps. The
		/// update-related action flags are then removed and the container is marked as no longer
		/// busy. These entity changes reach the database through the session's change tracking.
		/// </summary>
		private void AbortLayerUpdateAndClearAllPending(ISession session, Pvd pvd)
		{
			UpdateCvdPendingLayers(session, pvd.PvdId, null, null);

			pvd.ActionFlags = ActionFlagsUtility.ClearFlags(pvd.ActionFlags, ActionFlags.UPDATING_APP_LAYER,
															 ActionFlags.FORCE_UPDATE, ActionFlags.UPDATING_BIM, ActionFlags.IMPORTING_APP_LAYER,
															 ActionFlags.UPDATING_APP_IN_CVD);
			pvd.Container.OperationInProgress = false;
		} 

		#region private methods

		/// <summary>
		/// The left outer join to non-obsolete assignments returns one row per assignment, so the
		/// same Pvd instance repeats. Distinct collapses the repeats into a single entry per Pvd.
		/// </summary>
		private static IEnumerable<KeyValuePair<Pvd, IList<Assignment>>> GetCvdToAssignmentMapping(ISession s,
			IList<Assignment> assignments)
		{
			var cvds = RunLogicalInOperatorQuery(s, assignments, x => x.Pvd.PvdId.Id,
				(ids, s2) => s2.CreateCriteria(typeof(Pvd))
								.Add(Restrictions.InG("id", ids))
								.CreateCriteria("Assignments", "Assignments", JoinType.LeftOuterJoin)
								.Add(Restrictions.Eq("obsolete", false))
								.List<Pvd>()).Distinct().ToList();

			// GroupJoin matches on PvdId and keeps every loaded Pvd, even one with no matching
			// input assignment, which then gets an empty list. The result is deferred and is built
			// when the caller enumerates it.
			var cvdToAssignmentMapping = cvds.GroupJoin(assignments,
				cvd => cvd.PvdId,
				assignment => assignment.Pvd.PvdId, (x, y) => new KeyValuePair<Pvd, IList<Assignment>>(
				                                                  	x, y.ToList()));
			return cvdToAssignmentMapping;
		}
		#endregion private methods

		/// <summary>
		/// Returns null when the container or base image is not found, or when no open assignment
		/// matches. Otherwise it returns the single row allowed by SetMaxResults(1).
		/// </summary>
		private Assignment FindOpenAssignmentForLayer(ISession session, PvdId pvdId, ImageIdentifier identifier,
			AssignmentType? type)
		{
			var container = GetCvd(session, pvdId);
			if (container == null)
			{
				return null;
			}
			var bi = GetBaseImageByBiIdentifier(session, identifier, true);
			if (bi == null)
			{
				return null;
			}

			ICriteria criteria = GetOpenAssignmentCriteria(session, container);
			criteria.Add(Restrictions.Eq("baseImage", bi));
			criteria.Add(GetAssignmentTypeFilter(type, bi));
			criteria.SetMaxResults(1);
			var assignments = criteria.List<Assignment>();
			if (assignments == null || assignments.Count == 0)
			{
				return null;
			}

			return assignments[0];
		}

		/// <summary>
		/// An explicit type must match exactly. Without one, a base-layer image matches the
		/// BaseLayer flag or exactly AssignBaseLayer, and any other image matches the
		/// AssignAppLayer flag.
		/// </summary>
		private static ICriterion GetAssignmentTypeFilter(AssignmentType? type, BaseImage bi)
		{
			if (type.HasValue)
			{
				return Restrictions.Eq("type", (int)type.Value);
			}
			if (bi.LayerType == LayerType.Base)
			{
				return Restrictions.Or(BitwiseIntFlags.IsSet("type", (int)AssignmentType.BaseLayer),
									   Restrictions.Eq("type", (int)AssignmentType.AssignBaseLayer));
			}
			return BitwiseIntFlags.IsSet("type", (int)AssignmentType.AssignAppLayer);
		}

		/// <summary>
		/// Returns null, not an empty sequence, when the container is missing or has no open
		/// assignments, so callers must check for null.
		/// </summary>
		private IEnumerable<Assignment> GetOpenAssignments(ISession session, PvdId pvdId)
		{
			var container = GetCvd(session, pvdId);
			if (container == null)
			{
				return null;
			}

			IList<Assignment> assignments = GetOpenAssignmentCriteria(session, container).List<Assignment>();
			if (assignments == null || assignments.Count == 0)
			{
				return null;
			}

			return assignments;
		}

		/// <summary>
		/// Finds pending assignments on the base image. When volumeId is given and that volume
		/// exists, the results are narrowed through the pvd alias to Pvds on it. A volume that is
		/// not found leaves the query unfiltered.
		/// </summary>
		public IList<Assignment> GetAssignmentsPendingBiClone(ISession session, ImageIdentifier biIdentifier, int? volumeId)
		{
			var bi = GetBaseImageByBiIdentifier(session, biIdentifier, true);
			var volume = volumeId.HasValue ? GetVolume(session, volumeId.Value) : null;
			var criteria = session.CreateCriteria(typeof (Assignment))
				.Add(Restrictions.Eq("status", (int) AssignmentStatus.Pending))
				.Add(Restrictions.Eq("baseImage", bi));
			if (volume != null)
			{
				criteria.CreateAlias("pvd", "pvd")
					.Add(Restrictions.Eq("pvd.volume", volume));
			}
			return criteria.List<Assignment>();
		}

		#region Server operations

		/// <summary>
		/// Changes the entity in place: it is marked down and obsolete. A critical event is
		/// reported only for a management server, and only when quiteLogging is false. An unknown
		/// GUID only logs a warning and throws nothing.
		/// </summary>
		public void UnregisterServer(ISession session, Guid serverGuid, IEventLogger eventLogger, bool quiteLogging)
		{
			ServerNode server = GetServerNodeByGuid(session, serverGuid);
			if (server != null)
			{
				server.Up = ServerNodeStatus.Down;
				server.Obsolete = true;
				if (!quiteLogging && server.Management)
				{
					eventLogger.ReportAndLogEvent(null, null, null, null, EventSeverity.Critical,
						(ServerEventMajorCode)20144, (ServerEventMinorCode)20210,
						GetServerVersion().ToString());
				}
			}
			else
			{
				logger.WarnFormat("Couldn't find a server with Guid '{0}' to unregister", serverGuid);
			}
		}

		/// <summary>
		/// This and GetObsoleteServerNodeByGuid differ only in the flag they pass to the
		/// three-argument overload.
		/// </summary>
		public ServerNode GetServerNodeByGuid(ISession session, Guid guid)
		{
			return GetServerNodeByGuid(session, guid, false);
		}

		public ServerNode GetObsoleteServerNodeByGuid(ISession session, Guid guid)
		{
			return GetServerNodeByGuid(session, guid, true);
		}

		#endregion Server operations

		#region configuration


		public IList<ConfigEntity> GetServerConfigList(ISession session)
		{
			return ListDbServerConfigAll(session).List<ConfigEntity>();
		}

		/// <summary>
		/// Throws InvalidKeyException whenever the match count is not exactly one. A key stored
		/// twice is therefore treated the same as a missing key.
		/// </summary>
		public ConfigEntity GetServerConfigParam(ISession session, string key)
		{
			IList<ConfigEntity> prms = ListDbServerConfig(session, key).List<ConfigEntity>();
			if (prms.Count != 1)
				throw new InvalidKeyException();
			return prms[0];
		}

		/// <summary>
		/// Acts as an upsert: an existing entry is updated, and InvalidKeyException leads to saving
		/// a new one. Since duplicates also throw, a key with two entries gets a third saved.
		/// </summary>
		public void SetConfigParam(ISession session, string key, string value)
		{
			ConfigEntity setConfigParam;

			try
			{
				setConfigParam = GetServerConfigParam(session, key);

				setConfigParam.Name = key;
				setConfigParam.Value = value;

				session.Update(setConfigParam);
			}
			catch (InvalidKeyException)
			{
				setConfigParam = new ConfigEntity { Name = key, Value = value };

				session.Save(setConfigParam);
			}

		}

		/// <summary>
		/// Any failure in the lookup or the delete, including a missing key, is caught and ignored,
		/// so the method returns normally.
		/// </summary>
		public void RemoveConfigParam(ISession session, string key)
		{
			try
			{
				var removeConfigParam = GetServerConfigParam(session, key);

				session.Delete(removeConfigParam);
			}
			catch (Exception) { }
		}

		#endregion configuration




		public ServerNode GetServerNodeById(ISession session, int serverId)
		{
			return GetServerNodeById(session, serverId, false);
		}

		/// <summary>
		/// Only non-obsolete nodes. ListDbServers also drops management nodes.
		/// </summary>
		private static ICriteria ListDbServerNodes(ISession session)
		{
			return session.CreateCriteria(typeof(ServerNode))
				.Add(Restrictions.Eq("obsolete", false));
		}
		
		public ICriteria ListDbServers(ISession session)
		{
			return ListDbServerNodes(session)
				.Add(Restrictions.Eq("management", false));
		}

		/// <summary>
		/// Unlike the server lists, gateways get no obsolete filter.
		/// </summary>
		public ICriteria ListGateways(ISession session)
		{
			return session.CreateCriteria(typeof(GatewayServerNode));
		}

		#region WebReport Container

		/// <summary>
		/// Get all WebReportContainers details from DB.
		/// </summary>
		/// <returns>A list of all WebReportContainers</returns>
		public IList<WebReportContainer> GetWebReportContainerList(ISession session)
		{
			return ListWebReportContainers(session).List<WebReportContainer>();
		}

		/// <summary>
		/// Returns a container with the given container name
		/// </summary>
		/// <returns>The requested WebReportContainer</returns>
		public WebReportContainer GetWebReportContainerByName(ISession session, string reportName, ReportType type)
		{
			// UniqueResult gives null when nothing matches and throws when more than one container
			// shares the name and type.
			ICriteria criteria = session
				.CreateCriteria(typeof(WebReportContainer))
				.Add(Restrictions.Eq("name", reportName))
				.Add(Restrictions.Eq("type", (int)type));

			return criteria.UniqueResult<WebReportContainer>();
		}

		/// <summary>
		/// Returns a container with the given id
		/// </summary>
		/// <returns>The requested WebReportContainer</returns>
		public WebReportContainer GetWebReportContainerById(ISession session, long id)
		{
			ICriteria criteria = session
				.CreateCriteria(typeof(WebReportContainer))
				.Add(Restrictions.Eq("id", id));

			return criteria.UniqueResult<WebReportContainer>();
		}

		/// <summary>
		/// Retrieves all WebReportContainers that have the given types-
		/// </summary>
		/// <param name="session">The NHibernate session</param>
		/// <returns>A list of all WebReportContainers with the given types</returns>
		public IList<WebReportContainer> GetWebReportContainerListInTypes(ISession session, IList<ReportType> types)
		{
			// Report types are compared as ints, matching how the other queries in this file
			// filter the type column.
			IList<int> typesList = types.Select((type) => (int)type).ToList();

			ICriteria criteria = ListWebReportContainers(session)
				.Add(Restrictions.InG("type", typesList));

			return criteria.List<WebReportContainer>();
		}

		/// <summary>
		/// Removes the WebReportContainer with <paramref name="containerId">containerId</paramref> from DB
		/// </summary>
		public void RemoveWebReportContainer(ISession session, long containerId)
		{
			// Looks the container up first so the instance attached to this session is the one
			// deleted.
			WebReportContainer reportContainer = GetWebReportContainerById(session, containerId);
			session.Delete(reportContainer);
		}

		/// <summary>
		/// Saves a <paramref name="reportContainer">reportContainer</paramref> to DB.
		/// </summary>
		public void AddWebReportContainer(ISession session, WebReportContainer reportContainer)
		{
			session.Save(reportContainer);
		}



		#endregion WebReport Container


		#region WebReport Instance


		public Report GetWebReportInstanceByName(ISession session, string reportName, ReportType type)
		{
			ICriteria criteria = session
				.CreateCriteria(typeof(Report))
				.Add(Restrictions.Eq("name", reportName))
				.Add(Restrictions.Eq("type", (int)type));
			return criteria.UniqueResult<Report>();
		}

		/// <summary>
		/// Get all WebReportInstances of a container from DB.
		/// </summary>
		/// <returns>A list of all WebReportInstances with containerId <paramref name="containerId">containerId</paramref></returns>
		public IList<Report> GetWebReportInstanceByContainerId(ISession session, long containerId)
		{
			// A one-element IN list is equivalent to equality. Unlike
			// GetWebReportInstancesByContainer, this starts from ListWebReportInstance's criteria.
			IList<long> containerIdList = new List<long> { containerId };

			ICriteria criteria = ListWebReportInstance(session)
				.Add(Restrictions.InG("webReportContainerId", containerIdList));

			return criteria.List<Report>();
		}


		/// <summary>
		/// Saves a <paramref name="reportInstance">reportInstance</paramref> to DB.
		/// </summary>
		public void AddWebReportInstance(ISession session, Report reportInstance)
		{
			session.Save(reportInstance);
		}

		/// <summary>
		/// retrieves all instances connected to the given report container 
		/// </summary>
		/// <param name="session">The NHibernate session</param>
		/// <param name="containerId">the id of the report container</param>
		/// <returns>a list of all instances</returns>
		public IList<Report> GetWebReportInstancesByContainer(ISession session, long containerId)
		{
			ICriteria criteria = session.CreateCriteria(typeof(Report));
			criteria.Add(Restrictions.Eq("webReportContainerId", containerId));
			return criteria.List<Report>();
		}

		/// <summary>
		/// retrieves all instances created earlier than a given time
		/// </summary>
		/// <param name="session">The NHibernate session</param>
		/// <param name="dateTime">Date/time</param>
		/// <returns>a list of all instances</returns>
		public IList<Report> GetWebReportInstancesEarlierThan(ISession session, DateTime dateTime)
		{
			// Le is inclusive, so instances created exactly at dateTime are included.
			return GetElementBySimpleCondition<Report>(session, "created", dateTime, DbOperator.Le);
		}

		/// <summary>
		/// retrieves all data earlier than a given time
		/// </summary>
		/// <param name="session">The NHibernate session</param>
		/// <param name="dateTime">Date/time</param>
		/// <returns>a list of all data</returns>
		public IList<WebReportData> GetWebReportDataEarlierThan(ISession session, DateTime dateTime)
		{
			return GetElementBySimpleCondition<WebReportData>(session, "created", dateTime, DbOperator.Le);
		}

		#endregion WebReport Instance

		#region FairShare

		public void RunFairShareAlgorithm(ISession session, int serverId)
		{
			// The SQL lives in the named query SetFairShareAllocations and is parameterised only
			// by the server ID.
			var query = session.GetNamedQuery("SetFairShareAllocations")
				.SetInt32("serverId", serverId);
			query.ExecuteUpdate();
		}

		#endregion FairShare

		/// <summary>
		/// Runs the SQL text exactly as given, with no parameters, and discards the affected row
		/// count.
		/// </summary>
		public void ExecuteNonQuery(ISession session, string sqlQuery)
		{
			var query = session.CreateSQLQuery(sqlQuery);
			query.ExecuteUpdate();
		}
		#region BandwidthManagment

		public void RemoveServerBandwidthAllocations(ISession session, int serverId)
		{
			// Uses the named query RemoveServerDownAllocations, scoped by server ID.
			var query = session.GetNamedQuery("RemoveServerDownAllocations")
				.SetInt32("serverId", serverId);
			query.ExecuteUpdate();
		}
		#endregion BandwidthManagment

		#region simple condition
		/// <summary>
		/// retrieves objects from the DB according to a simple condition
		/// </summary>
		/// <param name="session">The NHibernate session</param>
		/// <param name="element">The element to compare</param>
		/// <param name="condition">The condition to compare to</param>
		/// <param name="oper">Comparison operator</param>
		/// <returns>a list of all objects that match the condition</returns>
		private IList<TElement> GetElementBySimpleCondition<TElement>(ISession session, string element, object condition, DbOperator oper)
		{
			ICriteria criteria = session.CreateCriteria(typeof(TElement));

			// Only Eq, Gt and Le are handled. Any other DbOperator throws NotImplementedException
			// before a query runs.
			switch (oper)
			{
				case DbOperator.Eq:
					criteria.Add(Restrictions.Eq(element, condition));
					break;
				case DbOperator.Gt:
					criteria.Add(Restrictions.Gt(element, condition));
					break;
				case DbOperator.Le:
					criteria.Add(Restrictions.Le(element, condition));
					break;
				default:
					throw new NotImplementedException();
			}

			return criteria.List<TElement>();
		}
		#endregion simple condition

		/// <summary>
		/// Checks first that the gateway exists; an unknown ID returns without inserting. Merge
		/// copies the detached node's state onto the persistent instance the query just loaded, and
		/// that instance is then updated.
		/// </summary>
		public void UpdateGateway(ISession session, GatewayServerNode node)
		{
			ICriteria criteria = session.CreateCriteria(typeof(GatewayServerNode));
			criteria.Add(Restrictions.Eq("id", node.ID));
			var retrieved = criteria.UniqueResult<GatewayServerNode>();

			if (retrieved == null) return;

			var merged = session.Merge(node);
			session.Update(merged);
		}

		private static ICriteria ListDbGatewayServerNodes(ISession session)
		{
			return session.CreateCriteria(typeof(GatewayServerNode));
		}

		public ICriteria ListDbGatewayServers(ISession session)
		{
			return ListDbGatewayServerNodes(session);
		}

		public void RemoveGatewayServer(ISession session, int id)
		{
			// Load may return an uninitialised proxy without querying. A missing ID then surfaces
			// as an NHibernate exception from the delete rather than being ignored.
			var gwNode = session.Load<GatewayServerNode>(id);
			session.Delete(gwNode);
		}

		/// <summary>
		/// Unmounted volumes are always excluded. User-blocked volumes are excluded unless
		/// includeUserBlocked is set, and Removing and Malfunctioned volumes unless includeRemoving
		/// is set.
		/// </summary>
		public ICriteria ListDbMountedVolumes(ISession session, bool includeUserBlocked, bool includeRemoving)
		{
			var criteria = session
				.CreateCriteria(typeof(Volume));
			if (!includeUserBlocked)
			{
				criteria = criteria.Add(Restrictions.Not(Restrictions.Eq("userState", (int)VolumeUserState.Blocked)));
			}

			if (!includeRemoving)
			{
				criteria = criteria.Add(Restrictions.Not(Restrictions.Eq("state", (int)VolumeState.Removing)));
				criteria = criteria.Add(Restrictions.Not(Restrictions.Eq("state", (int)VolumeState.Malfunctioned)));
			}

			criteria = criteria.Add(Restrictions.Not(Restrictions.Eq("state", (int)VolumeState.Unmounted)));
			criteria = criteria.Add(Restrictions.Not(Restrictions.Eq("state", (int)VolumeState.Unmounted)));
			return criteria;
		}

		/// <summary>
		/// Get a list of all servers from DB.
		/// </summary>
		/// <returns>A list of all servers.</returns>
		public IList<ServerNode> GetServerList(ISession session)
		{
			// Returns non-obsolete, non-management servers, the set built by ListDbServers.
			return ListDbServers(session).List<ServerNode>();
		}
	}
}
