/*
 * Server-side upgrade messages: an installer download configured by NamedValue entries, and event
 * reports with their own type and severity enums.
 */
using System;
using Ralsalia.Net.Transport;

namespace Ralsalia.Net.Client.Upgrade
{
    public interface IUpgradeServer
    {
        [TransportOpcode(MessageOpcode.UpgradeServerDownloadInstaller)]
        void DownloadInstaller(long requestId, NamedValue[] values);

        [TransportOpcode(MessageOpcode.UpgradeServerReportEvent)]
        void ReportEvent(long requestId, UpgradeServerEventType eventType, UpgradeServerEventSeverity eventSeverity, DateTime time, long shortDescription, long longDescription, string exceptionDescription);
    }

    /// <summary>
    /// Values start at 1, so default(UpgradeServerEventType), which is 0, matches no named member;
    /// the severity enum below does the same.
    /// </summary>
    public enum UpgradeServerEventType
    {
        Server = 1,
        Clients = 2
    }

    public enum UpgradeServerEventSeverity
    {
        Critical = 1,
        Warning = 2,
        Info = 3
    }
}
