/*
 * Declares the services an alarm uses: storage access, event queries selected by EventFilter,
 * open-alarm bookkeeping, and per-Cvd transaction, volume, progress and audit lookups. Events are
 * read either as new events or as events after a given time. SetLastProcessedEventTime takes the
 * same kind of timestamp that GetEventsAfter accepts.
 */
using System.Collections.Generic;
using Ralsalia.Server.Common.Database;
using System;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    public interface IAlarmEnvironment
    {
        IStorage Storage { get; }
        ICommonStorageOperations CommonStorageOperations { get; }
        IPagingStorageOperations PagingStorageOperations { get; }
        IEnumerable<Event> GetNewEvents(IEnumerable<EventFilter> eventFilters);
        IEnumerable<Event> GetEventsAfter(IEnumerable<EventFilter> eventFilters, DateTime lastProcessedEventTime);
        /// <summary>
        /// Checks an alarm type, the same integer kind that IAlarm.Type exposes, against one Pvd
        /// id.
        /// </summary>
        bool AlarmAlreadyOpenedFor(int alarmType, PvdId pvdId);
        IEnumerable<Alarm> GetAllOpenAlarms();
        void TurnOnCvdAlarmForOpenAlarms();
        void SetLastProcessedEventTime(DateTime lastProcessedEventTime);
        void TriggerAlarm(IEnumerable<PvdId> pvdIds, bool shouldTrigger);
        void AddAlarm(Alarm alarm);
        void CloseAlarms(List<Alarm> alarmIds);
        /// <summary>
        /// Takes a System.Type rather than the integer alarm type, so the caller passes the alarm
        /// class itself.
        /// </summary>
        IAlarm InstantiateAlarm(Type alarmType);
        string CreateAlarmDetails(Event e);
        Pvd GetCvdWithContainer(PvdId pvdId);
        bool PvdDeletedOrArchived(Pvd pvd);
        bool PvdHasPendingDownloadOperation(PvdId pvdId);
        /// <summary>
        /// These three checks share the same id and time parameter shape and differ only in the
        /// transaction kind named.
        /// </summary>
        bool HasSucccesfulTransferTransactionAfter(PvdId pvdId, DateTime latestEventTime);
        bool HasSucccesfulDownloadTransactionAfter(PvdId pvdId, DateTime latestEventTime);
        bool HasSucccesfulUploadTransactionAfter(PvdId pvdId, DateTime latestEventTime);
        Pvd GetCvd(PvdId pvdId);
        IEnumerable<BaseImage> GetCvdPendingAppLayers(PvdId pvdId);

        /// <summary>
        /// These two take a whole Alarm rather than a Pvd id.
        /// </summary>
        bool DownloadTransactionProgressed(Alarm alarm);
        bool UploadTransactionProgressed(Alarm alarm);

        /// <summary>
        /// Retrieves a pending SubTransaction whose (virtual) Volume ID matches
        /// <paramref name="cvdId"/>'s one.
        /// </summary>
        SubTransaction GetLastPendingDownloadSubTransaction(PvdId cvdId);

        /// <summary>
        /// Retrieves a pending SubTransaction whose (virtual) Volume ID matches
        /// <paramref name="cvdId"/>'s one.
        /// </summary>
        SubTransaction GetLastPendingUploadSubTransaction(PvdId cvdId);
        /// <summary>
        /// Retrieves a cvd operation progress.
        /// </summary>
        long GetCvdOperationProgress(PvdId cvdId);

        /// <summary>
        /// Retrieves a cvd volume by PvdId
        /// </summary>
        Volume GetVolume(PvdId pvdId);

        /// <summary>
        /// Retrieves Audit Events
        /// </summary>
        IList<AuditEvent> GetCvdAuditEventsAfter(PvdId cvdId, DateTime alarmOpenTime, AuditOperationCode operationCode);

        /// <summary>
        /// These three accessors extract a transaction id, a progress value and a status from one
        /// Event; progress is a long and status an int.
        /// </summary>
        long GetDataTransactionId(Event e);
        long GetCvdProgress(Event e);
        int GetCvdStatus(Event e);
    }
}
