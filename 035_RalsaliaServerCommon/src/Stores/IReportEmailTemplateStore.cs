/*
 * Reads and updates an email template string by container id, and the update returns a bool.
 */
namespace Ralsalia.Server.Common.Stores
{
    public interface IReportEmailTemplateStore
    {
        string GetReportEmailTemplate(long containerId);

        bool UpdateReportEmailTemplate(long containerId, string emailString);

    }
}
