/*
 * Contract for one alarm kind, identified by an integer Type. It receives an environment, filters
 * events, and creates or closes alarms.
 */
using System;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    public interface IAlarm
    {
        int Type { get; }
        void SetAlarmEnvironment(IAlarmEnvironment environment);
        Alarm HandleEventAndCreateAlarm(PvdId cvdId, Event evnt);
        Alarm CloseIfNeeded(Alarm alarm);
        EventFilter GetEventFilter();
    }
}
