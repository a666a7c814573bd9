using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    /// <summary>
    /// The database side of the alarms framework: the events not yet processed (those after the
    /// last processed event's time, which starts at the time the environment is made), the open
    /// alarms, the CVDs' alarm flags, and the transactions and audit events that tell whether an
    /// alarm's cause is gone.
    /// </summary>
    public class AlarmEnvironment : IAlarmEnvironment
    {
        private static readonly TransactionType[] DownloadTypes =
            {
                TransactionType.UpdateBaseImage, TransactionType.RestorePrefetch, TransactionType.RestoreStreaming, TransactionType.FileLevelRestore,
                TransactionType.WindowsOsMigration, TransactionType.DeviceProvisioning, TransactionType.UpdateAppLayer
            };

        private static readonly TransactionType[] UploadTypes = { TransactionType.SteadyState, TransactionType.DayZero };

        private readonly IServerCommonEnvironment environment;
        private DateTime lastProcessedEventTime;

        public AlarmEnvironment(IServerCommonEnvironment environment)
        {
            this.environment = environment;
            lastProcessedEventTime = DateTime.UtcNow;
        }

        public IStorage Storage
        {
            get { return environment.Storage; }
        }

        public ICommonStorageOperations CommonStorageOperations
        {
            get { return environment.CommonStorageOperations; }
        }

        public IPagingStorageOperations PagingStorageOperations
        {
            get { return environment.PagingStorageOperations; }
        }

        public IEnumerable<Event> GetNewEvents(IEnumerable<EventFilter> eventFilters)
        {
            return GetEventsAfter(eventFilters, lastProcessedEventTime);
        }

        /// <summary>
        /// Oldest first.
        /// </summary>
        public IEnumerable<Event> GetEventsAfter(IEnumerable<EventFilter> eventFilters, DateTime lastProcessedEventTime)
        {
            IList<EventFilter> filters = eventFilters.ToList();
            IList<Event> events = Storage.RunQuery(s => s.CreateCriteria(typeof(Event)).Add(Restrictions.Gt("lastTime", lastProcessedEventTime))
                                                         .AddOrder(Order.Asc("lastTime")).List<Event>());
            return events.Where(e => filters.Any(f => f.Matches(e))).ToList();
        }

        public bool AlarmAlreadyOpenedFor(int alarmType, PvdId pvdId)
        {
            return Storage.RunQuery(s => CommonStorageOperations.ListOpenAlarms(s).Add(Restrictions.Eq("alarmType", alarmType))
                                                                 .Add(Restrictions.Eq("pvdId", pvdId.Id)).List<Alarm>().Count > 0);
        }

        public IEnumerable<Alarm> GetAllOpenAlarms()
        {
            return Storage.RunQuery(s => CommonStorageOperations.ListOpenAlarms(s).List<Alarm>());
        }

        public void TurnOnCvdAlarmForOpenAlarms()
        {
            Storage.RunUpdate(s => CommonStorageOperations.TurnOnCvdAlarmForOpenAlarms(s));
        }

        public void SetLastProcessedEventTime(DateTime lastProcessedEventTime)
        {
            this.lastProcessedEventTime = lastProcessedEventTime;
        }

        public void TriggerAlarm(IEnumerable<PvdId> pvdIds, bool shouldTrigger)
        {
            IList<PvdId> ids = pvdIds.ToList();
            Storage.RunUpdate(s => CommonStorageOperations.TriggerAlarmOnCvds(s, ids, shouldTrigger));
        }

        public void AddAlarm(Alarm alarm)
        {
            Storage.RunUpdate(s => CommonStorageOperations.AddAlarm(s, alarm));
        }

        public void CloseAlarms(List<Alarm> alarmIds)
        {
            Storage.RunUpdate(s => CommonStorageOperations.CloseAlarms(s, alarmIds));
        }

        public IAlarm InstantiateAlarm(Type alarmType)
        {
            var alarm = (IAlarm)Activator.CreateInstance(alarmType);
            alarm.SetAlarmEnvironment(this);
            return alarm;
        }

        /// <summary>
        /// The event's time, codes and parameters, as the alarm keeps them.
        /// </summary>
        public string CreateAlarmDetails(Event e)
        {
            return string.Format("Event {0} at {1:u}: {2}/{3} {4}", e.Id, e.LastTime, e.ShortDescription == null ? 0 : e.ShortDescription.Id,
                                 e.LongDescription == null ? 0 : e.LongDescription.Id, string.Join(", ", Event.DeserializeParams(e.LongDescriptionParams) ?? new string[0]));
        }

        public Pvd GetCvdWithContainer(PvdId pvdId)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetCvdWithContainer(s, pvdId, true));
        }

        public bool PvdDeletedOrArchived(Pvd pvd)
        {
            return pvd == null || pvd.PendingRemoval || pvd.ArchiveDate != null;
        }

        /// <summary>
        /// The CVD waits for layers, or its device for a restore.
        /// </summary>
        public bool PvdHasPendingDownloadOperation(PvdId pvdId)
        {
            return Storage.RunQuery(s =>
                {
                    Pvd cvd = CommonStorageOperations.GetCvdWithContainer(s, pvdId, false);
                    return cvd != null && (cvd.PendingBaseImage != null || CommonStorageOperations.GetCvdPendingAppLayers(s, pvdId).Count > 0 ||
                                           (cvd.Container != null && cvd.Container.PendingState == PendingState.PendingRestore));
                });
        }

        private bool HasSuccessfulTransactionAfter(PvdId pvdId, DateTime latestEventTime, TransactionType[] types)
        {
            return Storage.RunQuery(s => s.CreateCriteria(typeof(DataTransaction))
                                          .Add(Restrictions.Eq("pvdId", pvdId.Id))
                                          .Add(Restrictions.Gt("startTime", latestEventTime))
                                          .Add(Restrictions.Eq("trnStatus", (int)ServerError.Code.Success))
                                          .Add(Restrictions.In("trnType", types.Select(t => (int)t).ToArray()))
                                          .List<DataTransaction>().Count > 0);
        }

        public bool HasSucccesfulTransferTransactionAfter(PvdId pvdId, DateTime latestEventTime)
        {
            return HasSuccessfulTransactionAfter(pvdId, latestEventTime, DownloadTypes.Concat(UploadTypes).ToArray());
        }

        public bool HasSucccesfulDownloadTransactionAfter(PvdId pvdId, DateTime latestEventTime)
        {
            return HasSuccessfulTransactionAfter(pvdId, latestEventTime, DownloadTypes);
        }

        public bool HasSucccesfulUploadTransactionAfter(PvdId pvdId, DateTime latestEventTime)
        {
            return HasSuccessfulTransactionAfter(pvdId, latestEventTime, UploadTypes);
        }

        public Pvd GetCvd(PvdId pvdId)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetCvd(s, pvdId));
        }

        public IEnumerable<BaseImage> GetCvdPendingAppLayers(PvdId pvdId)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetCvdPendingAppLayers(s, pvdId));
        }

        /// <summary>
        /// A download (upload) started after the alarm opened is still under way.
        /// </summary>
        public bool DownloadTransactionProgressed(Alarm alarm)
        {
            SubTransaction pending = GetLastPendingDownloadSubTransaction(alarm.PvdId);
            return pending != null && pending.StartTime > alarm.OpenTime;
        }

        public bool UploadTransactionProgressed(Alarm alarm)
        {
            SubTransaction pending = GetLastPendingUploadSubTransaction(alarm.PvdId);
            return pending != null && pending.StartTime > alarm.OpenTime;
        }

        public SubTransaction GetLastPendingDownloadSubTransaction(PvdId cvdId)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetLastCvdSubTransactionInProgress(s, cvdId, DownloadTypes));
        }

        public SubTransaction GetLastPendingUploadSubTransaction(PvdId cvdId)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetLastCvdSubTransactionInProgress(s, cvdId, UploadTypes));
        }

        public long GetCvdOperationProgress(PvdId cvdId)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetCvdOperationProgress(s, cvdId));
        }

        public Volume GetVolume(PvdId pvdId)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetVolume(s, pvdId));
        }

        public IList<AuditEvent> GetCvdAuditEventsAfter(PvdId cvdId, DateTime alarmOpenTime, AuditOperationCode operationCode)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetSpecificAuditEventsAfterDate(s, cvdId, alarmOpenTime, operationCode));
        }

        /// <summary>
        /// A CVD consistency event carries the CVD's name and id, its state, its operation progress
        /// and the transaction's id, in that order; a value it lacks reads -1.
        /// </summary>
        public long GetDataTransactionId(Event e)
        {
            return Parameter(e, 4);
        }

        public long GetCvdProgress(Event e)
        {
            return Parameter(e, 3);
        }

        public int GetCvdStatus(Event e)
        {
            return (int)Parameter(e, 2);
        }

        private static long Parameter(Event e, int index)
        {
            string[] parameters = Event.DeserializeParams(e.LongDescriptionParams);
            long value;
            return parameters != null && parameters.Length > index && long.TryParse(parameters[index], out value) ? value : -1;
        }
    }
}
